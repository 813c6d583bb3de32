/*
 * Hooks InteriorCreator.StartLoading for two purposes. When the pipeline dump flag is on, the
 * prefix and postfix set a trace phase marker and log city constructor state around the call. When
 * the generation toggle is on, the prefix runs ControlRoomGenerationFix.Apply before interiors are
 * built. Apply visits each furniture cluster that skips addresses without inhabitants and whose
 * allowed room filters include a class named ControlRoom, and adds that class to the cluster's
 * exemption list. Presets are changed in place, and an existing ControlRoom entry prevents a
 * duplicate, so repeated runs don't grow the list.
 */
#nullable disable
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace ControlRoomFix
{
  [HarmonyPatch(typeof(InteriorCreator), nameof(InteriorCreator.StartLoading))]
  internal static class InteriorGenerationPatch
  {
    [HarmonyPrefix]
    private static void Prefix()
    {
      // Probe logging comes before the toggle check, so it still happens with the fix disabled.
      if (Plugin.DumpInteractablePipeline.Value)
      {
        InteractableCreationTrace.Phase = "interior-start";
        VanillaInteractableApiProbe.LogCityConstructorState();
        Plugin.LogSource.LogInfo(
          "[probe] InteriorCreator.StartLoading prefix; this is " +
          "generateInteriors. Watch for later LoadObjects / " +
          "CreateInteractables traces."
        );
      }

      if (!Plugin.EnableGenerationFix.Value)
        return;

      // Failures are logged rather than thrown, so interior loading continues without the change.
      try
      {
        ControlRoomGenerationFix.Apply();
      }
      catch (System.Exception ex)
      {
        Plugin.LogSource.LogError(
          $"Could not prepare ControlRoom furniture generation: {ex}"
        );
      }
    }

    [HarmonyPostfix]
    private static void Postfix()
    {
      if (!Plugin.DumpInteractablePipeline.Value)
        return;

      InteractableCreationTrace.Phase = "interior-end";
      Plugin.LogSource.LogInfo(
        "[probe] InteriorCreator.StartLoading postfix; interiors finished. " +
        "The next vanilla object-load stage should follow if this is a new " +
        "city."
      );
      VanillaInteractableApiProbe.LogCityConstructorState();
    }
  }

  /// <summary>
  /// Lets furniture clusters meant for control rooms spawn even when the
  /// address has no inhabitants.
  /// </summary>
  internal static class ControlRoomGenerationFix
  {
    private const string ControlRoomClassName = "ControlRoom";

    internal static void Apply()
    {
      // The null-conditional handles both a missing Toolbox and a cluster list that is not yet
      // loaded.
      if (Toolbox.Instance?.allFurnitureClusters == null)
      {
        Plugin.LogSource.LogWarning(
          "ControlRoom generation fix skipped because furniture presets " +
          "are not ready."
        );
        return;
      }

      int updated = 0;
      for (int index = 0;
        index < Toolbox.Instance.allFurnitureClusters.Count;
        index++
      )
      {
        FurnitureCluster cluster = Toolbox.Instance.allFurnitureClusters[index];
        // Clusters without the skip flag, or without a ControlRoom class in their filters, are
        // left as they are.
        if (cluster == null
          || !cluster.skipIfNoAddressInhabitants
          || !TryGetControlRoomClass(cluster, out RoomClassPreset roomClass)
          || roomClass == null
        )
        {
          continue;
        }

        // The list is created when absent so the Add below has a target; it must be the IL2CPP
        // list type the field holds.
        if (cluster.dontSkipNoInhabitantsIfIn == null)
        {
          cluster.dontSkipNoInhabitantsIfIn =
            new Il2CppSystem.Collections.Generic.List<RoomClassPreset>();
        }
        // The check is by name rather than reference, so any ControlRoom-named entry already
        // present blocks the Add, and a repeat run reports 0 updated clusters.
        if (!ContainsRoomClass(
          cluster.dontSkipNoInhabitantsIfIn, ControlRoomClassName)
        )
        {
          cluster.dontSkipNoInhabitantsIfIn.Add(roomClass);
          updated++;
          Plugin.LogSource.LogInfo(
            $"ControlRoom generation fix enabled cluster " +
            $"'{ControlRoomScanner.PresetName(cluster)}'."
          );
        }
      }

      Plugin.LogSource.LogInfo(
        $"ControlRoom generation fix prepared {updated} furniture clusters."
      );
    }

    /// <summary>
    /// Returns the first ControlRoom-named class in filter order, skipping null filters, null class
    /// lists and null entries; it returns false when nothing matches.
    /// </summary>
    private static bool TryGetControlRoomClass(
      FurnitureCluster cluster,
      out RoomClassPreset controlRoomClass
    )
    {
      controlRoomClass = null;
      if (cluster.allowedRoomFilters == null)
        return false;

      for (int filterIndex = 0;
        filterIndex < cluster.allowedRoomFilters.Count;
        filterIndex++
      )
      {
        var classes = cluster.allowedRoomFilters[filterIndex]?.roomClasses;
        if (classes == null)
          continue;

        for (int classIndex = 0; classIndex < classes.Count; classIndex++)
        {
          RoomClassPreset roomClass = classes[classIndex];
          if (roomClass != null
            && ControlRoomScanner
              .PresetName(roomClass)
              .Equals(
                ControlRoomClassName,
                System.StringComparison.OrdinalIgnoreCase
              )
          )
          {
            controlRoomClass = roomClass;
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Performs a linear, case-insensitive name scan that skips null entries; an empty list returns
    /// false.
    /// </summary>
    private static bool ContainsRoomClass(
      Il2CppSystem.Collections.Generic.List<RoomClassPreset> classes,
      string className
    )
    {
      for (int index = 0; index < classes.Count; index++)
      {
        RoomClassPreset roomClass = classes[index];
        if (roomClass != null && ControlRoomScanner.PresetName(roomClass)
          .Equals(className, System.StringComparison.OrdinalIgnoreCase)
        )
        {
          return true;
        }
      }

      return false;
    }
  }
}
