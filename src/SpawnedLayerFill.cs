using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace ControlRoomFix;

/// <summary>
/// Places required sub-object presets onto a furniture's slots after the parser has spawned its
/// own occupants. A candidate is chosen by preset name from the list that
/// <c>Toolbox.subObjectsDictionary</c> holds for a slot's class preset, and is spawned through
/// <c>InteractableCreator.CreateFurnitureSpawnedInteractable</c>.
/// </summary>
internal static class SpawnedLayerFill
{
    /// <summary>
    /// Candidates the spawned pass may fill a slot with, in the order they are placed.
    /// </summary>
    private static readonly string[] RequiredPresetNames =
    {
        "MicroCruncher",
        "Blueprints",
        "CompanyRoster",
        "ResidentRoster"
    };

    /// <summary>
    /// For each required name, places the matching candidate on the first slot whose class list
    /// names it and that this pass has not filled yet; when every such slot is already filled,
    /// the candidate is stacked onto the first matching slot.
    /// </summary>
    internal static void FillSpawnedLayer(FurnitureLocation location, int roomID)
    {
        if (location == null)
        {
            return;
        }

        FurniturePreset furniture = null;
        // IL2CPP field reads can throw on a collected or invalid native object, so every read is
        // guarded and a failure abandons the furniture.
        try { furniture = location.furniture; } catch { return; }
        if (furniture == null)
        {
            return;
        }

        Il2CppSystem.Collections.Generic.List<FurniturePreset.SubObject> slots = null;
        try { slots = furniture.subObjects; } catch { return; }
        if (slots == null || slots.Count == 0)
        {
            return;
        }

        string furnitureName = SafePresetName(furniture);

        // Slots this pass has already placed a candidate on.
        var occupied = new HashSet<int>();

        // Counts successful spawns only; the summary line is written only when it is above zero.
        var created = 0;
        // Names are placed in array order, so an earlier name gets first pick of shared slots.
        // With two slots both allowing all four names, the first two names take slots 0 and 1 and
        // the last two stack onto slot 0.
        for (var passIndex = 0; passIndex < RequiredPresetNames.Length; passIndex++)
        {
            var wanted = RequiredPresetNames[passIndex];
            var freshIndex = -1;
            InteractablePreset freshPreset = null;
            var stackIndex = -1;
            InteractablePreset stackPreset = null;
            for (var i = 0; i < slots.Count; i++)
            {
                FurniturePreset.SubObject slot = null;
                // A slot that cannot be read is skipped rather than ending the whole pass.
                try { slot = slots[i]; } catch { continue; }
                if (slot == null)
                {
                    continue;
                }

                SubObjectClassPreset classPreset = null;
                try { classPreset = slot.preset; } catch { continue; }
                if (classPreset == null)
                {
                    continue;
                }

                var candidate = FindByName(ResolveCandidates(classPreset), wanted);
                if (candidate == null)
                {
                    continue;
                }

                // The first slot not yet filled this pass wins at once; a filled slot only counts
                // as a stacking fallback, so a later fresh slot still beats an earlier filled one.
                if (!occupied.Contains(i))
                {
                    freshIndex = i;
                    freshPreset = candidate;
                    break;
                }

                // Keep the earliest filled slot that offers the candidate, so stacking is
                // deterministic when several filled slots match.
                if (stackIndex < 0)
                {
                    stackIndex = i;
                    stackPreset = candidate;
                }
            }

            var index = freshIndex;
            var preset = freshPreset;
            var reason = "fresh-slot";
            // With no fresh slot, fall back to stacking; when neither exists the name is skipped
            // and nothing is logged for it.
            if (preset == null)
            {
                index = stackIndex;
                preset = stackPreset;
                reason = "stacked-slot";
            }

            FurniturePreset.SubObject chosenSlot = null;
            if (preset == null)
            {
                continue;
            }

            try { chosenSlot = slots[index]; } catch { continue; }
            if (chosenSlot != null && Create(location, chosenSlot, preset, roomID, furnitureName, index, reason))
            {
                created++;
                // A slot is marked filled only after a successful spawn, so a failed or null spawn
                // leaves it free for the next name.
                occupied.Add(index);
            }
        }

        if (created > 0)
        {
            Plugin.LogSource.LogInfo(
                $"[fill] room={roomID} furniture='{furnitureName}' slots={slots.Count} created={created}");
        }
    }

    private static InteractablePreset FindByName(
        Il2CppSystem.Collections.Generic.List<InteractablePreset> candidates, string wanted)
    {
        if (candidates == null)
        {
            return null;
        }

        for (var i = 0; i < candidates.Count; i++)
        {
            InteractablePreset preset = null;
            try { preset = candidates[i]; } catch { continue; }
            if (preset == null)
            {
                continue;
            }

            // Matching is exact and case-sensitive; the first candidate with the name wins, and an
            // unreadable name becomes "?" and never matches.
            if (SafePresetName(preset) == wanted)
            {
                return preset;
            }
        }

        return null;
    }

    /// <summary>
    /// Spawns one named candidate on one slot and logs the outcome.
    /// </summary>
    private static bool Create(
        FurnitureLocation location, FurniturePreset.SubObject slot,
        InteractablePreset preset, int roomID, string furnitureName, int slotIndex, string reason)
    {
        var parent = "";
        // The parent is only used in log lines, so a failed read leaves it empty instead of
        // aborting the spawn.
        try { parent = slot.parent; } catch { }

        try
        {
            var interactable = InteractableCreator.Instance.CreateFurnitureSpawnedInteractable(
                preset, location, slot,
                null, null, null, null, null, null, "");
            if (interactable == null)
            {
                Plugin.LogSource.LogWarning(
                    $"[fill] room={roomID} furniture='{furnitureName}' slot={slotIndex} " +
                    $"parent='{parent}' preset='{SafePresetName(preset)}' reason={reason} returned null");
                return false;
            }

            Plugin.LogSource.LogInfo(
                $"[fill] room={roomID} furniture='{furnitureName}' slot={slotIndex} " +
                $"parent='{parent}' created='{SafePresetName(preset)}' reason={reason}");
            return true;
        }
        catch (Exception e)
        {
            Plugin.LogSource.LogWarning(
                $"[fill] room={roomID} furniture='{furnitureName}' slot={slotIndex} " +
                $"parent='{parent}' preset='{SafePresetName(preset)}' reason={reason} threw: {e.Message}");
            return false;
        }
    }

    // -- IL2CPP helpers -------------------------------------------------------

    /// <summary>
    /// The candidate list <c>Toolbox.subObjectsDictionary</c> holds for a slot's class preset, or
    /// null when there is none.
    /// </summary>
    internal static Il2CppSystem.Collections.Generic.List<InteractablePreset> ResolveCandidates(SubObjectClassPreset classPreset)
    {
        try
        {
            var dictionary = Toolbox.Instance.subObjectsDictionary;
            // The key check avoids the indexer throwing on a class preset the dictionary lacks; a
            // missing or unreadable dictionary yields null, which FindByName treats as no
            // candidates.
            return dictionary != null && dictionary.ContainsKey(classPreset) ? dictionary[classPreset] : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Never returns null: it falls back from the preset name to the Unity object name, then to
    /// "?".
    /// </summary>
    internal static string SafePresetName(SoCustomComparison item)
    {
        if (item == null)
        {
            return "?";
        }

        try
        {
            var name = item.GetPresetName();
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }
        }
        catch
        {
            // Fall back to the Unity object name below.
        }

        try { return item.name; } catch { return "?"; }
    }
}
