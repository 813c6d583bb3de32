/*
 * Writes diagnostic log lines about the furniture in rooms whose preset name is "ControlRoom",
 * listing for each furniture location the interactables its preset declares next to those
 * integrated or spawned on the location itself. LogControlRooms walks the city's room dictionary
 * and hands each matching room to LogRoom, which logs one Describe line per non-null location.
 * Preset members are read by reflection through ReadMember, CountIl2CppList and IndexIl2CppList,
 * so a missing member turns into zero or null instead of stopping the audit. Every display name
 * comes from ControlRoomScanner.PresetName.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;

namespace ControlRoomFix;

internal static class FurnitureInteractableAudit
{
    internal static void LogControlRooms(string phase)
    {
        // Before the city data or its room dictionary exists, the audit only logs a warning, with
        // no header or totals.
        if (CityData.Instance?.roomDictionary == null)
        {
            Plugin.LogSource.LogWarning(
                $"Interactable audit '{phase}' skipped because the city is not ready.");
            return;
        }

        // rooms counts the matching rooms; furniture sums each room's full list length as returned
        // by LogRoom, null entries included.
        var rooms = 0;
        var furniture = 0;
        var enumerator = CityData.Instance.roomDictionary.GetEnumerator();
        Plugin.LogSource.LogInfo($"=== Interactable audit {phase} ===");
        while (enumerator.MoveNext())
        {
            var room = enumerator.Current.Value;
            // Rooms without a preset are skipped, and the name test ignores case, so "controlroom"
            // also matches.
            if (room?.preset == null ||
                !ControlRoomScanner.PresetName(
                    room.preset).Equals("ControlRoom", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            rooms++;
            furniture += LogRoom(room, phase);
        }

        Plugin.LogSource.LogInfo(
            $"=== Interactable audit {phase} complete: rooms={rooms}, " +
            $"furniture={furniture} ===");
    }

    internal static int LogRoom(NewRoom room, string phase)
    {
        if (room.individualFurniture == null)
        {
            Plugin.LogSource.LogInfo(
                $"[{phase}] ControlRoom roomID={room.roomID} furniture=<none>");
            return 0;
        }

        Plugin.LogSource.LogInfo(
            $"[{phase}] ControlRoom roomID={room.roomID} " +
            $"furniture={room.individualFurniture.Count}");

        for (var index = 0; index < room.individualFurniture.Count; index++)
        {
            var location = room.individualFurniture[index];
            // Null entries are skipped in the log but still counted in the returned Count, so a
            // list of three with one null logs two lines and returns 3.
            if (location == null)
            {
                continue;
            }

            Plugin.LogSource.LogInfo(
                $"[{phase}]   {Describe(location)}");
        }

        return room.individualFurniture.Count;
    }

    internal static string Describe(FurnitureLocation location)
    {
        var furnitureName = location.furniture != null
            ? ControlRoomScanner.PresetName(location.furniture)
            : "<null>";
        var clusterName = location.cluster?.cluster != null
            ? ControlRoomScanner.PresetName(location.cluster.cluster)
            : "<none>";
        var presetIntegrated = DescribePresetDefinitions(location.furniture);
        var locationIntegrated = DescribeInteractables(
            location.integratedInteractables);
        var locationSpawned = DescribeInteractables(
            location.spawnedInteractables);

        // Each list field reads as count[names], for example two spawned interactables give
        // locationSpawned=2[A,B] and none gives 0[].
        return $"id={ReadId(location)} furniture='{furnitureName}' " +
            $"cluster='{clusterName}' presetIntegrated={presetIntegrated} " +
            $"locationIntegrated={locationIntegrated} " +
            $"locationSpawned={locationSpawned}";
    }

    /// <summary>
    /// Looks only at instances on the location itself, not at what the preset declares.
    /// </summary>
    internal static bool HasIntegratedInstances(FurnitureLocation location) =>
        (location.integratedInteractables?.Count ?? 0) > 0;

    /// <summary>
    /// Returns 0 for null furniture or when the preset has no readable integratedInteractables
    /// member.
    /// </summary>
    internal static int PresetDefinitionCount(object furniture) =>
        CountIl2CppList(ReadMember(furniture, "integratedInteractables"));

    internal static bool PresetDefines(object furniture, string namePart)
    {
        var names = NamesFromUnknownList(
            ReadMember(furniture, "integratedInteractables"));
        foreach (var name in names)
        {
            // Substring match ignoring case; the first hit returns true, and an empty or
            // unreadable list returns false.
            if (name.IndexOf(namePart, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    internal static string DescribeFurniturePreset(object furniture)
    {
        // Anything that is not a Unity object, null included, is shown as <null>.
        var name = furniture is UnityEngine.Object unityObject
            ? ControlRoomScanner.PresetName(unityObject)
            : "<null>";
        return $"furniture='{name}' presetIntegrated=" +
            DescribePresetDefinitions(furniture);
    }

    internal static string DescribePresetDefinitions(object furniture)
    {
        // A null preset yields "0[]" without the subObjects field that the non-null form carries.
        if (furniture == null)
        {
            return "0[]";
        }

        var names = NamesFromUnknownList(
            ReadMember(furniture, "integratedInteractables"));
        var subObjects = CountIl2CppList(ReadMember(furniture, "subObjects"));
        return $"{names.Count}[{JoinNames(names)}] subObjects={subObjects}";
    }

    private static string DescribeInteractables(
        Il2CppSystem.Collections.Generic.List<Interactable>? interactables)
    {
        var names = new List<string>();
        // A null list gives "0[]"; null items or items without a preset are still counted and
        // shown as <null>.
        if (interactables != null)
        {
            for (var index = 0; index < interactables.Count; index++)
            {
                var interactable = interactables[index];
                names.Add(interactable?.preset != null
                    ? ControlRoomScanner.PresetName(interactable.preset)
                    : "<null>");
            }
        }

        return $"{names.Count}[{JoinNames(names)}]";
    }

    private static List<string> NamesFromUnknownList(object? list)
    {
        var names = new List<string>();
        // When the list has no int Count the loop never runs and the result is empty.
        var count = CountIl2CppList(list);
        for (var index = 0; index < count; index++)
        {
            names.Add(NameFromUnknownItem(IndexIl2CppList(list, index)));
        }

        return names;
    }

    private static string NameFromUnknownItem(object? item)
    {
        if (item == null)
        {
            return "<null>";
        }

        // The item's own preset member wins, then the item itself if it is a Unity object, and
        // otherwise its runtime type name.
        if (ReadMember(item, "preset") is UnityEngine.Object preset)
        {
            return ControlRoomScanner.PresetName(preset);
        }

        if (item is UnityEngine.Object unityObject)
        {
            return ControlRoomScanner.PresetName(unityObject);
        }

        return item.GetType().Name;
    }

    private static object? ReadMember(object? target, string name)
    {
        if (target == null)
        {
            return null;
        }

        var type = target.GetType();
        // A public property is tried before a public field of the same name; non-public members
        // are not found and give null.
        var property = type.GetProperty(name);
        if (property != null)
        {
            return property.GetValue(target);
        }

        return type.GetField(name)?.GetValue(target);
    }

    private static int CountIl2CppList(object? list)
    {
        if (list == null)
        {
            return 0;
        }

        var count = ReadMember(list, "Count");
        // An absent Count, or one that is not an int, counts as zero.
        return count is int value ? value : 0;
    }

    private static object? IndexIl2CppList(object? list, int index)
    {
        if (list == null)
        {
            return null;
        }

        // Items are fetched through the indexer property "Item"; without one every index yields
        // null.
        var indexer = list.GetType().GetProperty("Item");
        return indexer?.GetValue(list, new object[] { index });
    }

    private static string ReadId(FurnitureLocation location)
    {
        // The first candidate member with a non-null value is reported under its own name, for
        // example furnitureID=12.
        var names = new[] { "id", "furnitureID", "furnID", "idnt" };
        foreach (var name in names)
        {
            var value = ReadMember(location, name);
            if (value != null)
            {
                return $"{name}={value}";
            }
        }

        return "id=<unknown>";
    }

    private static string JoinNames(List<string> names)
    {
        // An empty list gives an empty string, which is why empty fields print as "0[]".
        if (names.Count == 0)
        {
            return "";
        }

        var builder = new StringBuilder();
        for (var index = 0; index < names.Count; index++)
        {
            if (index > 0)
            {
                builder.Append(',');
            }

            builder.Append(names[index]);
        }

        return builder.ToString();
    }
}
