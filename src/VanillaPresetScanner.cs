/*
 * Logs a read-only diagnostic dump of how a room configuration relates to the furniture data. It
 * reads the configuration's room class and walks every furniture cluster in Toolbox. It logs each
 * cluster whose room filters list that class, compared by case-insensitive preset name. For
 * matching clusters whose names contain Desk, Filing or Safe, it also logs each element rule and
 * the furniture presets that carry the rule's class. It then walks the live city rooms and logs
 * each distinct furniture, cluster and room-preset combination whose placed interactables include
 * a MicroCruncher.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace ControlRoomFix;

internal static class VanillaPresetScanner
{
    /// <summary>
    /// Toolbox.Instance and CityData.Instance are dereferenced here without null checks, so both
    /// must already be loaded when this is called.
    /// </summary>
    internal static void Dump(RoomConfiguration configuration)
    {
        var roomClass = configuration.roomClass;
        // Every cluster match compares filter classes against this class's name, so without it
        // nothing could match. The method warns and returns before any scanning.
        if (roomClass == null)
        {
            Plugin.LogSource.LogWarning("RoomConfiguration|ControlRoom has no roomClass; furniture filters cannot match it.");
            return;
        }

        // The name is resolved once and reused for every cluster comparison in AllowsRoomClass.
        var roomClassName = ControlRoomScanner.PresetName(roomClass);
        Plugin.LogSource.LogInfo(
            $"ControlRoom configuration: name={ControlRoomScanner.PresetName(configuration)} " +
            $"roomClass={roomClassName} " +
            $"roomType={ControlRoomScanner.PresetName(configuration.roomType)}");

        // Counts every cluster whose filters name the room class, including disabled ones. The
        // disable flag is only logged, not used as a filter.
        var eligible = 0;
        for (var index = 0; index < Toolbox.Instance.allFurnitureClusters.Count; index++)
        {
            var cluster = Toolbox.Instance.allFurnitureClusters[index];
            if (cluster == null || !AllowsRoomClass(cluster, roomClassName))
            {
                continue;
            }

            eligible++;
            var clusterName = ControlRoomScanner.PresetName(cluster);
            // When useMaximumRoomSize is off, the upper bound prints as -1. For example, a minimum
            // of 4 with no maximum logs "roomSize=4..-1".
            Plugin.LogSource.LogInfo(
                $"  eligible cluster '{clusterName}': " +
                $"elements={cluster.clusterElements?.Count ?? 0}, " +
                $"disabled={cluster.disable}, essential={cluster.essentialFurniture}, " +
                $"chance={cluster.placementChance}, priority={cluster.roomPriority}, " +
                $"roomSize={cluster.minimumRoomSize}..{(cluster.useMaximumRoomSize ? cluster.maximumRoomSize : -1)}, " +
                $"skipNoInhabitants={cluster.skipIfNoAddressInhabitants}, " +
                $"companyOnlySkip={cluster.onlySkipNoInhabitantsIfResidenceOrCompany}, " +
                $"floor={cluster.limitToFloor}:{cluster.allowedOnFloor}, " +
                $"floorRange={cluster.limitToFloorRange}:{cluster.allowedOnFloorRange.x}..{cluster.allowedOnFloorRange.y}, " +
                $"buildingResidences={cluster.useBuildingResidences}:" +
                $"{cluster.minimumResidences}..{cluster.maximumResidences}");

            // Only matching clusters whose names contain Desk, Filing or Safe get the per-rule and
            // per-furniture detail.
            if (IsFunctionalCluster(clusterName))
            {
                DumpClusterRules(cluster);
            }
        }

        // The live-room pass runs after the preset pass. Its count is the number of distinct
        // combinations logged, not the number of placed pieces.
        var placedMicroCrunchers = DumpPlacedMicroCruncherFurniture();
        Plugin.LogSource.LogInfo(
            $"ControlRoom preset scan complete: {eligible} eligible clusters, " +
            $"{placedMicroCrunchers} placed MicroCruncher furniture variants.");
    }

    /// <summary>
    /// Logs each element rule of one cluster, then the furniture presets that belong to that rule's
    /// class.
    /// </summary>
    private static void DumpClusterRules(FurnitureCluster cluster)
    {
        if (cluster.clusterElements == null)
        {
            return;
        }

        for (var index = 0; index < cluster.clusterElements.Count; index++)
        {
            var rule = cluster.clusterElements[index];
            // Rules that are null or have no furniture class are skipped. The logged index is
            // still the rule's position in the full list, so gaps show where rules were skipped.
            if (rule?.furnitureClass == null)
            {
                continue;
            }

            var furnitureClass = ControlRoomScanner.PresetName(rule.furnitureClass);
            Plugin.LogSource.LogInfo(
                $"    rule[{index}] class='{furnitureClass}' " +
                $"important={rule.importantToCluster}, " +
                $"chance={rule.chanceOfPlacementAttempt}, " +
                $"placements={rule.placements?.Count ?? 0}, " +
                $"facing={rule.facing}, previousRequired={rule.onlyValidIfPreviousObjectPlaced}, " +
                $"scoreBoost={rule.placementScoreBoost}");
            // Looks furniture up by class name, so each logged rule costs one full pass over
            // Toolbox.allFurniture.
            DumpFurnitureForClass(furnitureClass);
        }
    }

    /// <summary>
    /// Logs each furniture preset whose class list contains a class with this name, compared
    /// case-insensitively.
    /// </summary>
    private static void DumpFurnitureForClass(string className)
    {
        for (var furnitureIndex = 0; furnitureIndex < Toolbox.Instance.allFurniture.Count; furnitureIndex++)
        {
            var furniture = Toolbox.Instance.allFurniture[furnitureIndex];
            if (furniture?.classes == null)
            {
                continue;
            }

            for (var classIndex = 0; classIndex < furniture.classes.Count; classIndex++)
            {
                var classPreset = furniture.classes[classIndex];
                if (classPreset == null ||
                    !ControlRoomScanner.PresetName(classPreset)
                        .Equals(className, System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Plugin.LogSource.LogInfo(
                    $"      furniture '{ControlRoomScanner.PresetName(furniture)}': " +
                    $"integrated={furniture.integratedInteractables?.Count ?? 0}, " +
                    $"subObjects={furniture.subObjects?.Count ?? 0}");
                // Stopping at the first matching class keeps a preset to one line, even if it
                // lists the same class more than once.
                break;
            }
        }
    }

    /// <summary>
    /// Returns how many distinct furniture|cluster|room-preset keys were logged.
    /// </summary>
    private static int DumpPlacedMicroCruncherFurniture()
    {
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var pair in CityData.Instance.roomDictionary)
        {
            var room = pair.Value;
            if (room?.individualFurniture == null)
            {
                continue;
            }

            for (var index = 0; index < room.individualFurniture.Count; index++)
            {
                var location = room.individualFurniture[index];
                var furniture = location?.furniture;
                // Because && binds tighter than ||, a location is skipped when it has no
                // furniture, or when neither its integrated nor its spawned list holds a
                // MicroCruncher.
                if (furniture == null ||
                    !ContainsMicroCruncher(location.integratedInteractables) &&
                    !ContainsMicroCruncher(location.spawnedInteractables))
                {
                    continue;
                }

                var furnitureName = ControlRoomScanner.PresetName(furniture);
                var clusterName = location.cluster?.cluster != null
                    ? ControlRoomScanner.PresetName(location.cluster.cluster)
                    : "<none>";
                var roomPreset = room.preset != null
                    ? ControlRoomScanner.PresetName(room.preset)
                    : "<none>";
                var key = $"{furnitureName}|{clusterName}|{roomPreset}";
                if (!seen.Add(key))
                {
                    continue;
                }

                Plugin.LogSource.LogInfo(
                    $"  placed MicroCruncher furniture='{furnitureName}' " +
                    $"cluster='{clusterName}' roomPreset='{roomPreset}'");
            }
        }

        return seen.Count;
    }

    /// <summary>
    /// Needs an exact, case-insensitive name match on "MicroCruncher". A name that merely contains
    /// it does not count.
    /// </summary>
    private static bool ContainsMicroCruncher(Il2CppSystem.Collections.Generic.List<Interactable> interactables)
    {
        if (interactables == null)
        {
            return false;
        }

        for (var index = 0; index < interactables.Count; index++)
        {
            var interactable = interactables[index];
            if (interactable?.preset != null &&
                ControlRoomScanner.PresetName(interactable.preset)
                    .Equals("MicroCruncher", System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Substring test, so any cluster name containing "desk", "filing" or "safe" anywhere, in any
    /// case, qualifies.
    /// </summary>
    private static bool IsFunctionalCluster(string name)
    {
        return name.IndexOf("Desk", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
               name.IndexOf("Filing", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
               name.IndexOf("Safe", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Returns true at the first filter class whose name equals the room class name. A cluster with
    /// no filter list, or with only null filters, returns false.
    /// </summary>
    private static bool AllowsRoomClass(FurnitureCluster cluster, string roomClassName)
    {
        if (cluster.allowedRoomFilters == null)
        {
            return false;
        }

        for (var filterIndex = 0; filterIndex < cluster.allowedRoomFilters.Count; filterIndex++)
        {
            var roomFilter = cluster.allowedRoomFilters[filterIndex];
            if (roomFilter?.roomClasses == null)
            {
                continue;
            }

            for (var classIndex = 0; classIndex < roomFilter.roomClasses.Count; classIndex++)
            {
                var classPreset = roomFilter.roomClasses[classIndex];
                if (classPreset != null &&
                    ControlRoomScanner.PresetName(classPreset)
                        .Equals(roomClassName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
