/*
 * Entry point that BepInEx runs once. Load binds every setting to the plugin's config file,
 * applies the Harmony patches, optionally runs the interactable API probe, then logs which main
 * fixes are on. Other classes reach the settings and the shared log through the static properties
 * set here, so those properties are null until Load has run.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System;

namespace ControlRoomFix
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class Plugin : BasePlugin
    {
        /// <summary>
        /// Used both as the BepInEx plugin id and as the Harmony id that all four patch classes are
        /// registered under.
        /// </summary>
        public const string PluginGuid = "alnotra.sod.controlroomfix";
        public const string PluginName = "Control Room Fix";
        public const string PluginVersion = "1.3.0";

        /// <summary>
        /// Shared log used by other classes such as ManualCabinetPlacement; it is null until Load
        /// assigns it as its first step.
        /// </summary>
        internal static ManualLogSource LogSource { get; private set; }
        internal static ConfigEntry<bool> DumpEligiblePresets { get; private set; }
        internal static ConfigEntry<bool> DumpInteractablePipeline { get; private set; }
        internal static ConfigEntry<bool> TryAlternateInteractableOrdering { get; private set; }
        internal static ConfigEntry<bool> PreferWorkingDeskPreset { get; private set; }
        internal static ConfigEntry<bool> EnableGenerationFix { get; private set; }
        internal static ConfigEntry<bool> RepairExistingControlRooms { get; private set; }
        internal static ConfigEntry<bool> HireForVacantControlRooms { get; private set; }
        internal static ConfigEntry<bool> EnableCityHallGenerationFix { get; private set; }
        internal static ConfigEntry<bool> FileEveryResident { get; private set; }
        internal static ConfigEntry<int> ResidentsPerDrawer { get; private set; }
        internal static ConfigEntry<string> GuaranteedControlRoomBuildings { get; private set; }

        public override void Load()
        {
            LogSource = Log;

            // Config.Bind returns the value saved in the config file when the section and key
            // already exist, and otherwise the default. The key string identifies the setting, not
            // the property name, so changing a key sends users' saved values back to the default.
            EnableGenerationFix = Config.Bind(
                "Fixes",
                "EnableControlRoomGenerationFix",
                true,
                "Allow functional furniture to generate in otherwise uninhabited ControlRoom addresses.");
            // Read as a single comma-separated string; this class neither splits nor checks the
            // names.
            GuaranteedControlRoomBuildings = Config.Bind(
                "Fixes",
                "GuaranteedControlRoomBuildings",
                "CityHall,Townhouse,TownhouseShops",
                "Building types that get at least one control room in new cities. These have control room floor designs but the game builds none in them. Comma separated; empty = the game's own counts. Existing cities are not changed.");
            RepairExistingControlRooms = Config.Bind(
                "Fixes",
                "RepairExistingControlRooms",
                true,
                "Add missing vanilla functional clusters when an existing broken city is loaded.");
            HireForVacantControlRooms = Config.Bind(
                "Fixes",
                "HireForVacantControlRooms",
                true,
                "Give a control room's company one employee when all its posts are vacant, so its computer has a login. Re-applied on every load; nothing is saved.");
            // Property and key names differ here, and users see the key
            // EnableDuplicateCityHallLimitExperiment. Unlike the other fixes, it is off by
            // default.
            EnableCityHallGenerationFix = Config.Bind(
                "Fixes",
                "EnableDuplicateCityHallLimitExperiment",
                false,
                "Experimental: raise CityHall company limits to eligible address count.");
            FileEveryResident = Config.Bind(
                "Fixes",
                "FileEveryResident",
                true,
                "Every resident of a building gets a folder in its control room's filing cabinets, spread over as many drawers as needed (short cabinets too, extra cabinets if the room runs out). Off = vanilla (only some residents, in the building's own drawer).");
            // Default is 14, and no range is enforced here, so a zero or negative value reaches
            // its readers unchanged.
            ResidentsPerDrawer = Config.Bind(
                "Fixes",
                "ResidentsPerDrawer",
                14,
                "How many resident folders go in one drawer.");
            DumpEligiblePresets = Config.Bind(
                "Diagnostics",
                "DumpEligiblePresets",
                false,
                "Log furniture clusters and presets eligible for ControlRoom rooms.");
            DumpInteractablePipeline = Config.Bind(
                "Diagnostics",
                "DumpInteractablePipeline",
                false,
                "Log vanilla furniture/interactable APIs and before/after repair counts.");
            TryAlternateInteractableOrdering = Config.Bind(
                "Fixes",
                "TryAlternateInteractableOrdering",
                true,
                "If CreateInteractables leaves integrated=0, try SpawnObject-first and other parameterless interactable methods.");
            PreferWorkingDeskPreset = Config.Bind(
                "Fixes",
                "PreferWorkingDeskPreset",
                true,
                "If DeskAgainstWall picks a furniture preset with no MicroCruncher, assign a Toolbox desk preset that defines one.");

            // Patches are applied only after every setting is bound, so patched methods that read
            // a setting find its entry already assigned.
            Harmony.CreateAndPatchAll(typeof(GameStartedPatch), PluginGuid);
            Harmony.CreateAndPatchAll(typeof(InteriorGenerationPatch), PluginGuid);
            Harmony.CreateAndPatchAll(typeof(CitizenGenerationPatch), PluginGuid);
            Harmony.CreateAndPatchAll(typeof(ControlRoomCountPatch), PluginGuid);

            // The probe runs only when this setting is on, and any exception it throws is logged
            // and swallowed, so the patches above stay active and loading completes.
            if (DumpInteractablePipeline.Value)
            {
                try
                {
                    VanillaInteractableApiProbe.DumpAndTrace();
                }
                catch (Exception ex)
                {
                    LogSource.LogError($"Vanilla interactable API probe failed: {ex}");
                }
            }

            // Reports five of the settings; others such as HireForVacantControlRooms,
            // ResidentsPerDrawer and GuaranteedControlRoomBuildings are not listed.
            LogSource.LogInfo(
                $"{PluginName} {PluginVersion} loaded; fixes: " +
                $"ControlRoom generation={(EnableGenerationFix.Value ? "enabled" : "disabled")}, " +
                $"existing ControlRooms={(RepairExistingControlRooms.Value ? "enabled" : "disabled")}, " +
                $"file every resident={(FileEveryResident.Value ? "enabled" : "disabled")}, " +
                $"duplicate City Hall={(EnableCityHallGenerationFix.Value ? "enabled" : "disabled")}, " +
                $"interactable pipeline dump={(DumpInteractablePipeline.Value ? "enabled" : "disabled")}.");
        }
    }
}
