/*
 * Gives the first control room of each building enough filing-cabinet drawers to hold its
 * residents, split into rosters of a configured size, and then writes those rosters. Run walks the
 * city's rooms and gathers and orders the residents. It removes overlapping roster-only cabinets
 * and collects the usable roster drawers already present. AddDrawers then creates drawers, and
 * cabinets if needed, and rewrites that list to at most the needed count. Drawer i then gets
 * roster i, which is the building's own for i = 0 and a derived-id evidence otherwise. Fill writes
 * one page per resident into each roster and links each page to a resident file.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace ControlRoomFix
{
    /// <summary>
    /// Gives every building whose residents do not fit in one control-room drawer a roster per
    /// drawer. Residents are split into groups of the configured size; group 0 uses the
    /// building's own roster, the others get rosters of their own under a derived id.
    /// </summary>
    internal static class RosterSplit
    {
        /// <summary>
        /// Serves both to recognise roster interactables by preset name and as the prefix of
        /// derived roster evidence ids.
        /// </summary>
        private const string RosterPreset = "ResidentRoster";

        // Upper bound on the cabinets added per cabinet tier in one room.
        private const int MaxExtraCabinets = 8;

        /// <summary>
        /// Does nothing until the city's room dictionary exists. An exception in one room is logged
        /// and the loop moves on, so buildings counts only rooms that had residents and finished
        /// without throwing.
        /// </summary>
        internal static void Run()
        {
            if (CityData.Instance?.roomDictionary == null)
            {
                return;
            }

            // A configured value of zero or below is treated as one, which keeps the ceiling
            // division below from dividing by zero.
            int residentsPerDrawer = Math.Max(1, Plugin.ResidentsPerDrawer.Value);
            // Cabinets learned from an earlier city in this session do not describe this one.
            ManualCabinetPlacement.Reset();
            int buildings = 0;
            int filed = 0;
            int drawersAdded = 0;
            int cabinetsAdded = 0;
            int newRosters = 0;
            // A building id is added only after a room passes the other checks, so the building's
            // first control room in dictionary order is the one handled. Later control rooms of
            // that building are skipped even if the first one threw.
            var seenBuildings = new HashSet<int>();
            foreach (var entry in CityData.Instance.roomDictionary)
            {
                NewRoom room = entry.Value;
                if (room?.preset == null || room.building == null
                    || !ControlRoomScanner.PresetName(room.preset)
                        .Equals("ControlRoom", StringComparison.OrdinalIgnoreCase)
                    || !seenBuildings.Add(room.building.buildingID))
                {
                    continue;
                }

                try
                {
                    List<Human> residents = Residents(room.building);
                    if (residents.Count == 0)
                    {
                        continue;
                    }

                    // Ceiling division: 23 residents at 10 per drawer gives (23 + 9) / 10 = 3
                    // drawers.
                    int needed = (residents.Count + residentsPerDrawer - 1) / residentsPerDrawer;
                    // Overlapping cabinets go before existing rosters are collected, and
                    // AddDrawers then tops the list up and rewrites it to at most needed entries.
                    RemoveOverlappingCabinets(room);
                    List<Interactable> drawers = FindRosterDrawers(room);
                    drawersAdded += AddDrawers(room, drawers, needed, ref cabinetsAdded);
                    // Drawer i takes residents starting at i times the group size. The clamps
                    // matter when AddDrawers returns early and leaves more drawers than needed:
                    // with 5 residents at 10 per drawer, drawer 1 starts at Min(10, 5) = 5 and
                    // takes Max(0, -5) = 0 residents, so its roster ends up empty. When fewer
                    // drawers fit than are needed, the trailing residents go unfiled.
                    for (int i = 0; i < drawers.Count; i++)
                    {
                        List<Human> group = residents.GetRange(
                            Math.Min(i * residentsPerDrawer, residents.Count),
                            Math.Max(0, Math.Min(residentsPerDrawer,
                                residents.Count - i * residentsPerDrawer)));
                        // A null roster, such as a building without its own roster at index 0,
                        // leaves that drawer without evidence and its group uncounted.
                        EvidenceMultiPage roster = RosterFor(room.building, i);
                        if (roster != null)
                        {
                            newRosters += Fill(roster, group);
                            filed += group.Count;
                            // The drawer earns its keep: opening it shows who lives there.
                            drawers[i].evidence = roster;
                        }
                    }

                    buildings++;
                    Plugin.LogSource.LogInfo($"[roster] building {room.building.name}: " +
                        $"{residents.Count} residents, {needed} drawers needed, " +
                        $"{drawers.Count} in room {room.roomID}");
                }
                catch (Exception e)
                {
                    Plugin.LogSource.LogWarning($"[roster] room {room.roomID} failed: {e.Message}");
                }
            }

            Plugin.LogSource.LogInfo($"[roster] {buildings} buildings, {filed} residents filed, " +
                $"{newRosters} new resident files, {drawersAdded} drawers and {cabinetsAdded} cabinets added.");
        }

        /// <summary>Unique residents of a building, in a stable floor-then-address order.</summary>
        private static List<Human> Residents(NewBuilding building)
        {
            // Walks the whole city address list and keeps this building's addresses. Each
            // inhabitant is kept once by human id, and only if it has an evidence entry, which
            // Fill needs for the page link.
            var entries = new List<(int floor, string address, Human human)>();
            var seen = new HashSet<int>();
            var addresses = CityData.Instance.addressDirectory;
            for (int a = 0; a < addresses.Count; a++)
            {
                NewAddress address = addresses[a];
                if (address?.building == null || address.building.buildingID != building.buildingID
                    || address.inhabitants == null)
                {
                    continue;
                }

                int floor = 0;
                // A floor that cannot be read counts as floor 0 rather than dropping the address.
                try { floor = address.floor != null ? address.floor.floor : 0; } catch { }

                for (int i = 0; i < address.inhabitants.Count; i++)
                {
                    Human human = address.inhabitants[i];
                    // Only inhabitants whose home is this very address are listed.
                    if (human?.home == null || human.home.id != address.id
                        || human.evidenceEntry == null || !seen.Add(human.humanID))
                    {
                        continue;
                    }

                    entries.Add((floor, address.name ?? "", human));
                }
            }

            // Sorts by floor number first, then by address name using ordinal comparison. A
            // missing name was stored as empty and sorts first on its floor.
            entries.Sort((x, y) =>
                x.floor != y.floor ? x.floor.CompareTo(y.floor)
                                   : string.CompareOrdinal(x.address, y.address));

            var result = new List<Human>(entries.Count);
            foreach ((int floor, string address, Human human) in entries)
            {
                result.Add(human);
            }
            return result;
        }

        /// <summary>
        /// Removes filing cabinets that hold nothing but rosters and share a tile with another
        /// piece of furniture. Static pieces, leaning points, walls and shelves do not count.
        /// </summary>
        private static void RemoveOverlappingCabinets(NewRoom room)
        {
            // Candidates are filing cabinets (tier 0 or 1) whose spawned objects are all rosters;
            // an empty cabinet also qualifies. A candidate is removed when it covers a node that
            // is also covered by counted furniture that is not a roster-only cabinet, or by a
            // roster-only cabinet with an equal or lower id.
            var furniture = room.individualFurniture;
            if (furniture == null)
            {
                return;
            }

            // Removals are collected first and carried out after both loops, so the furniture list
            // is not changed while it is being walked.
            var doomed = new List<FurnitureLocation>();
            for (int i = 0; i < furniture.Count; i++)
            {
                FurnitureLocation location = furniture[i];
                if (location?.furniture == null || Tier(location.furniture.name) > 1
                    || !OnlyRosters(location))
                {
                    continue;
                }

                for (int j = 0; j < furniture.Count; j++)
                {
                    FurnitureLocation other = furniture[j];
                    // Furniture with no name reads as empty, which Tier puts in tier 3, so it
                    // still counts as an obstacle.
                    string otherName = other?.furniture?.name ?? "";
                    if (other == null || j == i || otherName.StartsWith("Static")
                        || otherName.StartsWith("LeaningPoint") || otherName.StartsWith("Wall")
                        || otherName.StartsWith("Shelf"))
                    {
                        continue;
                    }

                    // Between two roster-only cabinets only the one with the higher id goes;
                    // otherwise two cabinets sharing a tile would delete each other.
                    if (Tier(otherName) > 1 || !OnlyRosters(other) || other.id <= location.id)
                    {
                        if (SharesTile(location, other))
                        {
                            doomed.Add(location);
                            break;
                        }
                    }
                }
            }

            foreach (FurnitureLocation location in doomed)
            {
                try
                {
                    Plugin.LogSource.LogInfo($"[roster] room {room.roomID}: removing overlapping " +
                        $"{location.furniture.name} {location.id}");
                    // With no cluster nothing is deleted, though the removal has already been
                    // logged.
                    location.cluster?.DeleteFurniture(location.id, true,
                        FurnitureClusterLocation.RemoveInteractablesOption.All);
                }
                catch (Exception e)
                {
                    Plugin.LogSource.LogWarning($"[roster] could not remove cabinet {location.id}: {e.Message}");
                }
            }
        }

        private static bool SharesTile(FurnitureLocation x, FurnitureLocation y)
        {
            // Checks every pair of covered nodes, so the cost grows with the product of the two
            // node counts. A missing node list on either side means no shared tile.
            var xs = x.coversNodes;
            var ys = y.coversNodes;
            // Nodes are compared by their native pointer.
            for (int i = 0; (xs != null) && (i < xs.Count); i++)
            {
                for (int j = 0; (ys != null) && (j < ys.Count); j++)
                {
                    if (xs[i] != null && ys[j] != null
                        && xs[i].Pointer == ys[j].Pointer)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool OnlyRosters(FurnitureLocation location)
        {
            // Interactables without a preset are ignored. A location with no spawned list, or an
            // empty one, counts as holding only rosters.
            var spawned = location.spawnedInteractables;
            for (int i = 0; spawned != null && (i < spawned.Count); i++)
            {
                Interactable interactable = spawned[i];
                if (interactable?.preset != null
                    && SpawnedLayerFill.SafePresetName(interactable.preset) != RosterPreset)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rosters already placed in the room's furniture. A roster in a short cabinet's upper
        /// drawers, in a drawer already used by another roster, or sharing its drawer with
        /// other objects is deleted; the rest are returned.
        /// </summary>
        private static List<Interactable> FindRosterDrawers(NewRoom room)
        {
            // Every roster in the room's furniture is examined, including those on desks or other
            // non-cabinet furniture; AddDrawers sorts those out later.
            var usable = new List<Interactable>();
            var pending = new List<Interactable>();   // rosters that cannot be filed here
            var furniture = room.individualFurniture;
            for (int f = 0; furniture != null && (f < furniture.Count); f++)
            {
                FurnitureLocation location = furniture[f];
                string furnitureName = location?.furniture?.name ?? "";
                // Drawer names are tracked per furniture piece, so the same drawer name on two
                // different cabinets does not clash.
                var usedParents = new HashSet<string>();
                var spawned = location?.spawnedInteractables;
                for (int m = 0; spawned != null && (m < spawned.Count); m++)
                {
                    Interactable it = spawned[m];
                    if (it?.preset == null || SpawnedLayerFill.SafePresetName(it.preset) != RosterPreset)
                    {
                        continue;
                    }

                    string drawer = it.subObject?.parent ?? "";
                    // Because of short-circuiting, a roster in a short cabinet's upper drawer
                    // never claims that drawer name. A roster that claims a drawer but shares it
                    // with a non-roster object is still set aside, and any later roster in that
                    // drawer is set aside too. A roster with no sub-object uses the empty drawer
                    // name.
                    if ((furnitureName != "ShortFilingCabinet" || drawer == "BottomDrawer")
                        && usedParents.Add(drawer) && !SharesDrawer(location, it, drawer))
                    {
                        usable.Add(it);
                    }
                    else
                    {
                        pending.Add(it);
                    }
                }
            }

            // Set-aside rosters are deleted only after all furniture has been walked. If a delete
            // fails, it is logged and the roster stays in the game but out of the returned list.
            foreach (Interactable dud in pending)
            {
                try
                {
                    Plugin.LogSource.LogInfo($"[roster] room {room.roomID}: removing unreadable roster " +
                        $"{dud.id} ({dud.subObject?.parent})");
                    dud.Delete();
                }
                catch (Exception e)
                {
                    Plugin.LogSource.LogWarning($"[roster] could not remove roster {dud.id}: {e.Message}");
                }
            }
            return usable;
        }

        // 0 tall cabinet, 1 short floor cabinet, 2 desk, 3 anything else.
        private static int Tier(string furnitureName)
        {
            // Example: a name containing both FilingCabinet and Short gives 1, a name containing
            // Desk gives 2, and null gives 3.
            if (furnitureName != null && furnitureName.Contains("FilingCabinet"))
            {
                return furnitureName.Contains("Short") ? 1 : 0;
            }
            return furnitureName != null && furnitureName.Contains("Desk") ? 2 : 3;
        }

        /// <summary>
        /// Tries every other filing cluster preset besides the tall and short filing cabinets.
        /// </summary>
        private static bool TryOtherFilingClusters(NewRoom room, int tier)
        {
            // Stops at the first cluster whose name contains Filing and that AddExtraCluster
            // accepts. The two standard names are left out because AddDrawers tries the one for
            // its tier by name before calling this.
            var clusters = Toolbox.Instance?.allFurnitureClusters;
            for (int f = 0; clusters != null && (f < clusters.Count); f++)
            {
                FurnitureCluster cluster = clusters[f];
                string name = cluster != null ? ControlRoomScanner.PresetName(cluster) : "";
                if (name.Contains("Filing") && name != "FilingCabinetTall" && name != "FilingCabinetShort"
                    && ExistingCityRepair.AddExtraCluster(room, name))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsRoster(Interactable it)
        {
            // Handed to SwapShortForTall as its roster predicate.
            return it?.preset != null && SpawnedLayerFill.SafePresetName(it.preset) == RosterPreset;
        }

        private static bool InRoom(NewRoom room, Interactable it)
        {
            // Matches the roster's parent furniture against the room's furniture by native
            // pointer. A roster with no parent is never in the room.
            FurnitureLocation location = it?.furnitureParent;
            var furniture = room.individualFurniture;
            for (int f = 0; (location != null) && (furniture != null) && (f < furniture.Count); f++)
            {
                if (furniture[f] != null && furniture[f].Pointer == location.Pointer)
                {
                    return true;
                }
            }
            return false;
        }

        private static int TierOf(Interactable it)
        {
            // Any exception while reading the parent's name puts the roster in tier 3, which
            // AddDrawers treats as outside a cabinet.
            try
            {
                return Tier(it.furnitureParent?.furniture?.name);
            }
            catch
            {
                return 3;
            }
        }

        private static int AddDrawers(NewRoom room, List<Interactable> drawers, int need,
            ref int cabinetsAdded)
        {
            // This room's rosters in filing cabinets, tall before short; free slots are filled
            // and cabinets added until enough drawers exist.
            int added = 0;
            // Without the roster preset the list is returned untouched, so Run fills whatever
            // drawers it already holds.
            InteractablePreset preset = FindRosterPreset();
            if (preset == null)
            {
                Plugin.LogSource.LogWarning("[roster] ResidentRoster preset not found; no drawers added.");
                return 0;
            }

            var mine = new List<Interactable>();
            var outsideCabinets = new List<Interactable>();
            // Rosters on desks or other furniture are only marked here; they are deleted after the
            // cabinets are filled.
            foreach (Interactable it in drawers)
            {
                if (TierOf(it) >= 2)
                {
                    outsideCabinets.Add(it);
                }
            }
            // mine grows across both tiers: tall-cabinet rosters and new tall drawers come first,
            // then short ones, so trimming from the end drops short-cabinet rosters before tall
            // ones. Filing-cabinet rosters whose cabinet is not in this room are neither kept nor
            // deleted.
            for (int tier = 0; tier <= 1; tier++)
            {
                foreach (Interactable it in drawers)
                {
                    if (TierOf(it) == tier && InRoom(room, it))
                    {
                        mine.Add(it);
                    }
                }
                // Existing free drawers of this tier are used before any cabinet is added.
                added += FillFreeSlots(room, mine, need, preset, tier);

                int attempts = 0;
                string cluster = tier == 0 ? "FilingCabinetTall" : "FilingCabinetShort";
                // Each tier gets at most MaxExtraCabinets attempts. A successful add is counted as
                // a cabinet even when FillFreeSlots then finds no free drawer in it.
                while (mine.Count < need && attempts < MaxExtraCabinets)
                {
                    attempts++;
                    if (!ExistingCityRepair.AddExtraCluster(room, cluster)
                        && !TryOtherFilingClusters(room, tier))
                    {
                        // Tier 1 gives up once neither the short cluster nor any other filing
                        // cluster fits; only tier 0 has the manual placement and swap fallbacks.
                        if (tier != 0)
                        {
                            break;   // nothing else can hold a drawer
                        }
                        // Fall back to placing a tall cabinet directly, or to swapping a
                        // short cabinet for a tall one.
                        if (!ManualCabinetPlacement.TryPlaceTall(room)
                            && !ManualCabinetPlacement.SwapShortForTall(room, IsRoster))
                        {
                            break;   // no wall front free, no swappable floor cabinet
                        }
                    }
                    cabinetsAdded++;
                    added += FillFreeSlots(room, mine, need, preset, tier);
                }
            }

            // Rosters outside filing cabinets are removed.
            foreach (Interactable it in outsideCabinets)
            {
                try
                {
                    Plugin.LogSource.LogInfo($"[roster] room {room.roomID}: removing desk roster {it.id}");
                    it.Delete();
                }
                catch (Exception e)
                {
                    Plugin.LogSource.LogWarning($"[roster] could not remove roster {it.id}: {e.Message}");
                }
            }

            // Surplus is trimmed from the end; for example, 4 rosters for a need of 3 deletes
            // mine[3]. The entry leaves the list even if the delete throws.
            for (int extra = mine.Count - 1; extra >= need; extra--)
            {
                try
                {
                    Plugin.LogSource.LogInfo($"[roster] room {room.roomID}: removing surplus roster {mine[extra].id}");
                    mine[extra].Delete();
                }
                catch (Exception e)
                {
                    Plugin.LogSource.LogWarning($"[roster] could not remove roster {mine[extra].id}: {e.Message}");
                }
                mine.RemoveAt(extra);
            }
            if (mine.Count < need)
            {
                Plugin.LogSource.LogWarning($"[roster] room {room.roomID}: only {mine.Count} of {need} drawers fit.");
            }

            // The caller's list is rewritten in place, which is how Run sees the final drawers.
            drawers.Clear();
            drawers.AddRange(mine);
            return added;
        }

        /// <summary>
        /// Fills every free drawer slot of the wanted tier until `need` rosters are placed.
        /// </summary>
        private static int FillFreeSlots(NewRoom room, List<Interactable> drawers, int need,
            InteractablePreset preset, int tier)
        {
            // Appends new rosters to the list passed in and stops as soon as its count reaches
            // need, so it never creates more than need minus the current count.
            int added = 0;
            var furniture = room.individualFurniture;
            for (int f = 0; (furniture != null) && (f < furniture.Count) && drawers.Count < need; f++)
            {
                FurnitureLocation location = furniture[f];
                string furnitureName = location?.furniture?.name;
                if (furnitureName == null || Tier(furnitureName) != tier)
                {
                    continue;
                }
                var subObjects = location.furniture.subObjects;
                for (int s = 0; (subObjects != null) && (s < subObjects.Count) && drawers.Count < need; s++)
                {
                    FurniturePreset.SubObject sub = subObjects[s];
                    // Only sub-objects whose parent name contains Drawer qualify. A short cabinet
                    // offers only its bottom drawer, as in FindRosterDrawers, and a drawer already
                    // holding any interactable, roster or not, is skipped.
                    if (sub == null || string.IsNullOrEmpty(sub.parent) || !sub.parent.Contains("Drawer")
                        || (furnitureName == "ShortFilingCabinet" && sub.parent != "BottomDrawer")
                        || DrawerTaken(location, sub.parent))
                    {
                        continue;
                    }
                    // A null result is passed over and the loop tries the next slot.
                    Interactable created = InteractableCreator.Instance.CreateFurnitureSpawnedInteractable(
                        preset, location, sub, null, null, null, null, null, null, "");
                    if (created != null)
                    {
                        drawers.Add(created);
                        added++;
                        Plugin.LogSource.LogInfo($"[roster] room {room.roomID}: roster drawer in " +
                            $"{furnitureName} slot {s} ({sub.parent})");
                    }
                }
            }
            return added;
        }

        private static bool SharesDrawer(FurnitureLocation location, Interactable roster, string drawer)
        {
            // Other rosters in the same drawer do not count here; duplicates are handled by the
            // caller's per-furniture drawer-name set.
            var spawned = location.spawnedInteractables;
            for (int i = 0; spawned != null && (i < spawned.Count); i++)
            {
                Interactable other = spawned[i];
                if (other != null && other.id != roster.id
                    && other.subObject?.parent == drawer && other.preset != null
                    && SpawnedLayerFill.SafePresetName(other.preset) != RosterPreset)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool DrawerTaken(FurnitureLocation location, string drawer)
        {
            var spawned = location.spawnedInteractables;
            for (int i = 0; spawned != null && (i < spawned.Count); i++)
            {
                Interactable it = spawned[i];
                if (it?.subObject != null && it.subObject.parent == drawer)
                {
                    return true;
                }
            }
            return false;
        }

        private static InteractablePreset FindRosterPreset()
        {
            Il2CppSystem.Collections.Generic.Dictionary<string, InteractablePreset> presets =
                Toolbox.Instance?.objectPresetDictionary;
            // Returns null when the toolbox or its dictionary is missing or the key is absent.
            return presets != null && presets.ContainsKey(RosterPreset)
                ? presets[RosterPreset] : null;
        }

        /// <summary>Roster 0 is the building's own; the rest get a derived id.</summary>
        private static EvidenceMultiPage RosterFor(NewBuilding building, int index)
        {
            // Index 0 may return null when the building has no roster, and Run then skips that
            // drawer.
            if (index == 0)
            {
                return building.residentRoster;
            }

            // Example: building 42 at index 2 gives ResidentRoster42_2. Looking the id up first
            // means a later run reuses the same evidence instead of creating another.
            string id = RosterPreset + building.buildingID + "_" + index;
            Evidence evidence = Existing(id);
            evidence = evidence ?? EvidenceCreator.Instance.CreateEvidence(RosterPreset, id,
                null, null, null, null, null, false, null);
            // Evidence of another type casts to null, so its drawer is left unchanged.
            return evidence?.TryCast<EvidenceMultiPage>();
        }

        private static Evidence Existing(string id)
        {
            Il2CppSystem.Collections.Generic.Dictionary<string, Evidence> dictionary =
                GameplayController.Instance?.evidenceDictionary;
            // Null when the gameplay controller or its dictionary is missing, or when the id is
            // unknown.
            return dictionary != null && dictionary.ContainsKey(id) ? dictionary[id] : null;
        }

        /// <summary>
        /// Writes one name per page, each page linking that resident's own file. Returns how
        /// many resident files were created anew.
        /// </summary>
        private static int Fill(EvidenceMultiPage roster, List<Human> residents)
        {
            int created = 0;
            // Old pages are cleared so a rerun or a smaller group leaves no stale names; null page
            // content is left as it is.
            roster.pageContent?.Clear();
            foreach (Human resident in residents)
            {
                // Each resident gets a fresh page, and the returned page index is where both the
                // discovery link to the resident's evidence entry and the resident file are
                // attached.
                int page = roster.AddStringContentToNewPage(resident.GetCitizenName(), "\n", -1);
                roster.AddEvidenceDiscoveryToPage(page, resident.evidenceEntry,
                    Evidence.Discovery.Property);

                // The file id depends only on the human id, so one file per resident is shared
                // across runs and rosters.
                string fileId = "ResidentFile" + resident.humanID;
                Evidence file = Existing(fileId);
                if (file == null)
                {
                    // The resident's home building record becomes the file's parent.
                    Evidence home = null;
                    // If reading the home building fails, the parent stays null and creation still
                    // goes ahead.
                    try
                    {
                        home = resident.home?.building?.evidenceEntry;
                    }
                    catch
                    {
                    }
                    file = EvidenceCreator.Instance.CreateEvidence("ResidentFile", fileId,
                        resident, resident, resident, null, home, false, null);
                    created++;
                }
                else if (file.controller == null)
                {
                    // An existing file without a controller is reconnected to its resident.
                    file.controller = resident;
                    file.belongsTo = resident;
                    file.writer = resident;
                    try
                    {
                        if (file.parent == null)
                        {
                            file.parent = resident.home?.building?.evidenceEntry;
                        }
                    }
                    catch
                    {
                    }
                }
                if (file != null)
                {
                    roster.AddEvidenceToPage(page, file);
                }
            }
            // forceSave is set once all pages are written, even when the group was empty.
            roster.forceSave = true;
            return created;
        }
    }
}
