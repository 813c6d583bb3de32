/*
 * Scans the loaded city's rooms for those whose preset is named "ControlRoom" and logs, for each,
 * its furniture, its objects and the company at its address. A room counts as complete only when
 * interactables named "MicroCruncher" and "Blueprints" both sit on its furniture. Run counts the
 * incomplete rooms and logs the ratio. When the DumpEligiblePresets setting is on, it passes the
 * first control-room preset it finds to VanillaPresetScanner.Dump.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Il2CppInterop.Runtime;

namespace ControlRoomFix;

internal static class ControlRoomScanner
{
    private static readonly string[] EssentialNameParts =
    {
        "crunch",
        "computer",
        "blueprint",
        "buildingplan",
        "residentfile",
        "residentrecord"
    };

    internal static void Run()
    {
        // Every condition in IsCityReady must hold, so calling Run while a singleton is missing or
        // a load or pre-simulation step is active only logs a warning.
        if (!IsCityReady())
        {
            Plugin.LogSource.LogWarning("Skipped control-room scan because city loading or pre-simulation is still active.");
            return;
        }

        var count = 0;
        var incomplete = 0;
        RoomConfiguration sample = null;

        foreach (var pair in CityData.Instance.roomDictionary)
        {
            var room = pair.Value;
            // The match is exact and ordinal, so a preset named "controlroom" or "Control Room" is
            // skipped.
            if (room?.preset == null || PresetName(room.preset) != "ControlRoom")
            {
                continue;
            }

            count++;
            // Only the first control room's preset is kept, so dictionary enumeration order
            // decides which preset is dumped.
            sample ??= room.preset;
            if (LogRoom(room))
            {
                incomplete++;
            }
        }

        Plugin.LogSource.LogInfo($"Control-room scan complete: {incomplete}/{count} rooms lack essential contents.");
        if (Plugin.DumpEligiblePresets.Value && sample != null)
        {
            VanillaPresetScanner.Dump(sample);
        }
    }

    private static bool IsCityReady()
    {
        return CityData.Instance != null
            && CityConstructor.Instance != null
            && !CityConstructor.Instance.loadingOperationActive
            && !CityConstructor.Instance.preSimActive
            && CityConstructor.Instance.isLoaded
            && SessionData.Instance != null
            && SessionData.Instance.startedGame;
    }

    /// <summary>
    /// Collects furniture names and the names of integrated and spawned interactables on that
    /// furniture, then logs a status line, the company line and the two sorted name lists.
    /// </summary>
    private static bool LogRoom(NewRoom room)
    {
        var furnitureNames = new List<string>();
        var objectNames = new List<string>();
        var hasMicroCruncher = false;
        var hasBlueprints = false;

        if (room.individualFurniture != null)
        {
            for (int i = 0; i < room.individualFurniture.Count; i++)
            {
                var furniture = room.individualFurniture[i];
                if (furniture?.furniture == null)
                {
                    continue;
                }

                var name = PresetName(furniture.furniture);
                furnitureNames.Add(name);
                AddInteractables(furniture.integratedInteractables, objectNames, ref hasMicroCruncher, ref hasBlueprints);
                AddInteractables(furniture.spawnedInteractables, objectNames, ref hasMicroCruncher, ref hasBlueprints);
            }
        }

        // World objects are added to the object list only; they never set either flag, so a
        // MicroCruncher lying loose in the room still leaves it BROKEN.
        if (room.worldObjects != null)
        {
            foreach (var interactable in room.worldObjects)
            {
                if (interactable?.preset != null)
                {
                    objectNames.Add(PresetName(interactable.preset));
                }
            }
        }

        var status = hasMicroCruncher && hasBlueprints ? "OK" : "BROKEN";
        Plugin.LogSource.LogInfo($"[{status}] ControlRoom roomID={room.roomID} name='{room.name}' nodes={room.nodes?.Count ?? 0} furniture={furnitureNames.Count} objects={objectNames.Count}");
        LogScanCompany(room);
        Plugin.LogSource.LogInfo($"  furniture: {JoinNames(furnitureNames)}");
        Plugin.LogSource.LogInfo($"  objects: {JoinNames(objectNames)}");
        // Returns true when the room lacks either item, for the caller's tally of incomplete rooms.
        return !(hasMicroCruncher && hasBlueprints);
    }

    /// <summary>
    /// Each read is wrapped in its own try/catch, so a value that fails or is null prints as "null"
    /// and the other values still print, for example "company=null id=null posts=null filled=null"
    /// when the location is not an address.
    /// </summary>
    private static void LogScanCompany(NewRoom room)
    {
        var roomIDStr = "null";
        try {
            roomIDStr = room.roomID.ToString();
        } catch {
            roomIDStr = "null";
        }

        var companyStr = "null";
        var companyIDStr = "null";
        var rosterStr = "null";
        var filledStr = "null";

        NewAddress addr = null;
        try {
            // TryCast yields null when gameLocation is not a NewAddress, which leaves every
            // company field at "null".
            addr = room.gameLocation != null ? room.gameLocation.TryCast<NewAddress>() : null;
        } catch {
            addr = null;
        }
        Company company = null;
        if (addr != null) {
            try {
                company = addr.company;
            } catch {
                company = null;
            }
        }

        if (company != null) {
            try { companyStr = company.name ?? "null"; } catch { companyStr = "null"; }
            try { companyIDStr = company.companyID.ToString(); } catch { companyIDStr = "null"; }
            Il2CppSystem.Collections.Generic.List<Occupation> roster = null;
            try { roster = company.companyRoster; } catch { roster = null; }
            if (roster != null) {
                // "posts" is the roster size, while "filled" comes from GetNumberOfFilledJobs, so
                // the two can differ.
                try { rosterStr = roster.Count.ToString(); } catch { rosterStr = "null"; }
            }
            try { filledStr = company.GetNumberOfFilledJobs().ToString(); } catch { filledStr = "null"; }
        }

        Plugin.LogSource.LogInfo($"[scan] room={roomIDStr} company={companyStr} id={companyIDStr} posts={rosterStr} filled={filledStr}");
    }

    /// <summary>
    /// Appends each named interactable and sets a flag on an exact, case-sensitive match. The flags
    /// are only ever set to true, so a flag set by one furniture piece stays set for the rest of
    /// the room.
    /// </summary>
    private static void AddInteractables(Il2CppSystem.Collections.Generic.List<Interactable> interactables, List<string> names, ref bool hasMicroCruncher, ref bool hasBlueprints)
    {
        if (interactables == null)
        {
            return;
        }

        for (int i = 0; i < interactables.Count; i++)
        {
            var interactable = interactables[i];
            if (interactable?.preset == null)
            {
                continue;
            }

            var name = PresetName(interactable.preset);
            names.Add(name);
            if (name == "MicroCruncher") hasMicroCruncher = true;
            if (name == "Blueprints") hasBlueprints = true;
        }
    }

    private static bool IsEssential(string name)
    {
        var normalized = name.Replace("_", "").Replace(" ", "");
        for (int i = 0; i < EssentialNameParts.Length; i++)
        {
            if (normalized.IndexOf(EssentialNameParts[i], StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    private static string JoinNames(List<string> names)
    {
        if (names.Count == 0)
        {
            return "<none>";
        }

        names.Sort(StringComparer.OrdinalIgnoreCase);
        var builder = new StringBuilder();
        for (int i = 0; i < names.Count; i++)
        {
            if (i > 0)
            {
                builder.Append(", ");
            }
            builder.Append(names[i]);
        }
        return builder.ToString();
    }

    internal static string PresetName(UnityEngine.Object preset)
    {
        // A null preset gives "<null>" and a preset whose name is null gives "<unnamed>", so the
        // log lines never show an empty name.
        return preset != null ? preset.name ?? "<unnamed>" : "<null>";
    }
}
