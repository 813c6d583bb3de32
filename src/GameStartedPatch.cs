/*
 * Harmony postfix on MurderController.OnStartGame that runs the mod's post-start passes in a fixed
 * order, most of them gated by a Plugin config flag. It sets InteractableCreationTrace.Phase
 * before each stage so trace lines logged during that stage carry its name. With dumping on it
 * audits control rooms before and after the repair and hiring stages, then splits the resident
 * roster and scans. The repair, hiring, roster and scan stages each sit in their own try/catch, so
 * a failure is logged and the later stages still run.
 */
using System;
using HarmonyLib;

namespace ControlRoomFix;

[HarmonyPatch(typeof(MurderController), nameof(MurderController.OnStartGame))]
internal static class GameStartedPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        // The before-repair audit gives the baseline that the after-repair audit is compared
        // against.
        if (Plugin.DumpInteractablePipeline.Value)
        {
            InteractableCreationTrace.Phase = "before-repair";
            VanillaInteractableApiProbe.LogCityConstructorState();
            WorkingReferenceAudit.LogReferences();
            FurnitureInteractableAudit.LogControlRooms("before-repair");
        }

        if (Plugin.RepairExistingControlRooms.Value)
        {
            try
            {
                InteractableCreationTrace.Phase = "repair";
                ExistingCityRepair.Run();
            }
            catch (Exception exception)
            {
                Plugin.LogSource.LogError(
                    $"Existing-city ControlRoom repair failed: {exception}");
            }
        }

        if (Plugin.HireForVacantControlRooms.Value)
        {
            try
            {
                VacantPostHiring.Run();
            }
            catch (Exception exception)
            {
                Plugin.LogSource.LogError(
                    $"Vacant control-room hiring failed: {exception}");
            }
        }

        if (Plugin.DumpInteractablePipeline.Value)
        {
            InteractableCreationTrace.Phase = "after-repair";
            FurnitureInteractableAudit.LogControlRooms("after-repair");
        }

        try
        {
            // Phase becomes "roster" even when FileEveryResident is off.
            InteractableCreationTrace.Phase = "roster";
            if (Plugin.FileEveryResident.Value)
            {
                RosterSplit.Run();
            }
        }
        catch (Exception exception)
        {
            Plugin.LogSource.LogError(
                $"ResidentRoster one-drawer limit failed: {exception}");
        }

        try
        {
            InteractableCreationTrace.Phase = "scan";
            // The scan and City Hall result run whatever the config flags say.
            ControlRoomScanner.Run();
            CityHallGenerationFix.LogResult();
        }
        catch (Exception exception)
        {
            Plugin.LogSource.LogError(
                $"Post-generation diagnostic pass failed: {exception}");
        }

        // Reset once every stage is done so later traces are not attributed to the scan.
        InteractableCreationTrace.Phase = "post-start";
    }
}
