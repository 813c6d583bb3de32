/*
 * Adds a tall filing cabinet to a room by two routes. TryPlaceTall puts one on the first free wall
 * side of a tile. SwapShortForTall replaces a short cabinet where it stands, and puts the short
 * one back if the tall one fails. Both routes first call Learn, which scans the loaded city once
 * for generated tall cabinets and caches their preset and, for each wall direction, the angle seen
 * most often. That cache lasts until Reset. Every placement goes through Place, a single-tile
 * AddFurnitureCustom call, and CarryOver rehomes the items kept from a swapped cabinet.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ControlRoomFix
{
    // Places a tall filing cabinet in a room by hand: either on a free wall tile, or in the spot of an
    // existing short cabinet. Deterministic: no random choice involved.
    //
    // Place() goes through the game's AddFurnitureCustom path.
    internal static class ManualCabinetPlacement
    {
        /// <summary>
        /// Exact preset name that Learn matches while scanning, and that SwapShortForTall checks to
        /// tell whether the tall cabinet ended up placed rather than the restored short one.
        /// </summary>
        const string TallCabinet = "FilingCabinet";

        // Learned from cabinets the game already generated: the preset, and for each wall side the
        // angle used most often.
        static FurniturePreset preset;
        /// <summary>
        /// This stays null until Learn runs. After that it is non-null, even if empty, and Learn
        /// does not rebuild it until Reset is called for a newly loaded city.
        /// </summary>
        static Dictionary<Vector2, int> angleForWall;

        /// <summary>
        /// Call this when a new city loads; until then Learn keeps returning the previous city's
        /// preset and angles, or keeps failing if that scan found nothing.
        /// </summary>
        internal static void Reset() { preset = null; angleForWall = null; }

        internal static bool TryPlaceTall(NewRoom room)
        {
            // Learn must succeed, because without a preset and at least one learned wall angle
            // there is nothing to place and no way to orient it.
            if (room?.nodes == null || !Learn()) return false;

            // Nodes are identified in these sets by their native Pointer value as a long, not by
            // the node objects themselves.
            var cabinetNodes = new HashSet<long>();
            var coveredPairs = new HashSet<(long, Vector2)>();
            var furniture = room.individualFurniture;
            for (var i = 0; furniture != null && i < furniture.Count; i++)
            {
                var f = furniture[i];
                var name = f?.furniture?.name ?? "";
                if (f == null || name.StartsWith("Static") || name.StartsWith("LeaningPoint")) continue;

                // Wall-mounted and shelf pieces block only one side of a tile, while any other
                // furniture blocks the whole tile.
                var walled = name.StartsWith("Wall") || name.StartsWith("Shelf");
                var covers = f.coversNodes;
                for (var c = 0; covers != null && c < covers.Count; c++)
                {
                    if (covers[c] == null) continue;

                    if (walled)
                    {
                        // The side a wall piece sits on is inferred from its angle: every learned
                        // wall direction whose usual angle equals f.angle is marked, so two
                        // directions sharing an angle are both marked.
                        foreach (var kv in angleForWall)
                            if (kv.Value == f.angle) coveredPairs.Add((covers[c].Pointer.ToInt64(), kv.Key));
                    }
                    else cabinetNodes.Add(covers[c].Pointer.ToInt64());
                }
            }

            // A tile with door access to a neighbour is blocked, and so is that neighbour, which
            // keeps both sides of a doorway clear.
            var blocked = new HashSet<long>();
            var free = new List<NewNode>();
            var iter = room.nodes.GetEnumerator();
            while (iter.MoveNext())
            {
                var node = iter.Current;
                if (node == null) continue;
                // Every non-null tile is collected here and filtering happens in the next loop, so
                // the count in the final warning is the room's total tile count.
                free.Add(node);

                var others = node.accessToOtherNodes;
                if (others != null)
                {
                    var otherIter = others.GetEnumerator();
                    while (otherIter.MoveNext())
                    {
                        if (otherIter.Current.Value?.door == null) continue;
                        blocked.Add(node.Pointer.ToInt64());
                        if (otherIter.Current.Key != null) blocked.Add(otherIter.Current.Key.Pointer.ToInt64());
                    }
                }
            }

            foreach (var node in free)
            {
                var ptr = node.Pointer.ToInt64();
                // Reasons are tested in this order and the first match wins; a tile with any
                // reason at all is skipped.
                var why = cabinetNodes.Contains(ptr) ? "furniture"
                    : blocked.Contains(ptr) ? "door"
                    : node.isObstacle ? "obstacle"
                    : node.noAccess ? "no access"
                    : node.wallDict == null || node.wallDict.Count == 0 ? "no wall" : null;
                if (why != null) continue;

                var walls = node.wallDict.GetEnumerator();
                while (walls.MoveNext())
                {
                    var side = walls.Current.Key;
                    // Sides with no learned angle are skipped, because the cabinet could not be
                    // oriented toward them.
                    if (!angleForWall.TryGetValue(side, out var angle)) continue;
                    if (coveredPairs.Contains((ptr, side))) continue;
                    // Returns on the first side that places successfully, while a failed Place
                    // moves on to the next side or tile, so the result follows the room's node
                    // enumeration order.
                    if (Place(room, node, angle, side) != null) return true;
                }
            }

            Plugin.LogSource.LogWarning($"[manual] room {room.roomID}: no free wall tile found for a filing cabinet ({free.Count} tiles).");
            return false;
        }

        /// <summary>
        /// Only the first short cabinet that has both an anchor node and a cluster is handled
        /// before returning. The result is true only when the tall preset took its place, so a
        /// restored short cabinet gives false.
        /// </summary>
        internal static bool SwapShortForTall(NewRoom room, Func<Interactable, bool> isRoster)
        {
            if (room?.individualFurniture == null || !Learn()) return false;

            var furniture = room.individualFurniture;
            for (var i = 0; i < furniture.Count; i++)
            {
                var cabinet = furniture[i];
                if (cabinet?.furniture?.name != "ShortFilingCabinet") continue;
                if (cabinet.anchorNode == null || cabinet.cluster == null) continue;

                // Drop the roster folders; keep anything else stored in it.
                var carried = new List<Interactable>();
                var rosters = new List<Interactable>();
                var items = cabinet.spawnedInteractables;
                for (var j = 0; items != null && j < items.Count; j++)
                {
                    var it = items[j];
                    if (it == null) continue;
                    // Roster folders are deleted rather than moved, presumably to be regenerated
                    // for the tall cabinet. Failures during deletion are ignored. Deletion waits
                    // until the list has been read, since a deleted folder leaves the list.
                    if (isRoster(it)) rosters.Add(it);
                    else carried.Add(it);
                }
                foreach (var it in rosters) { try { it.Delete(); } catch { } }

                // Preset, anchor and angle are read before DeleteFurniture runs, so the
                // replacement or the restored short cabinet lands exactly where the old one stood.
                var shortPreset = cabinet.furniture;
                var node = cabinet.anchorNode;
                var angle = cabinet.angle;
                Plugin.LogSource.LogInfo($"[manual] room {room.roomID}: swapping short cabinet {cabinet.id} for a tall one at {node.nodeCoord}");

                cabinet.cluster.DeleteFurniture(cabinet.id, true, FurnitureClusterLocation.RemoveInteractablesOption.KeepAndIntegrate);

                // Vanilla path (AddFurnitureCustom). Failure is logged inside.
                var placed = Place(room, node, angle, Vector2.zero);
                if (placed == null)
                {
                    // Do not leave a hole in the wall. Put the short one back.
                    Plugin.LogSource.LogWarning($"[manual] room {room.roomID}: tall cabinet did not fit, putting the short one back");
                    placed = Place(room, node, angle, Vector2.zero, shortPreset);
                }

                // If both placements failed, placed is null and CarryOver sets every carried item
                // down on the floor at the old anchor.
                CarryOver(room, carried, placed, node);
                return placed?.furniture?.name == TallCabinet;
            }
            return false;
        }

        // Put the carried items on a part of the new cabinet that is not inside a drawer; anything
        // left over is set down on the floor by it.
        static void CarryOver(NewRoom room, List<Interactable> items, FurnitureLocation target, NewNode node)
        {
            // k persists across items, so each non-drawer sub-object takes at most one item, and a
            // sub-object with no parent counts as outside a drawer. Example: parts Top, Drawer1
            // and Side with three items put the first on Top, the second on Side and the third on
            // the floor.
            var parts = target?.furniture?.subObjects;
            var k = 0;
            foreach (var it in items)
            {
                // Each item has its own try, so a failing conversion is logged and the remaining
                // items are still moved.
                try
                {
                    FurniturePreset.SubObject slot = null;
                    while (parts != null && k < parts.Count && slot == null)
                    {
                        var p = parts[k++];
                        if (p != null && (p.parent == null || !p.parent.Contains("Drawer"))) slot = p;
                    }

                    if (slot != null)
                    {
                        it.ConvertToFurnitureSpawnedObject(target, slot, true, true);
                        Plugin.LogSource.LogInfo($"[manual] room {room.roomID}: moved {it.preset?.name} onto the new cabinet ({slot.parent})");
                    }
                    else
                    {
                        it.ConvertToWorldObject(false);
                        // The item is lifted 0.05 above the tile's position and given zero
                        // rotation.
                        it.MoveInteractable(node.position + new Vector3(0f, 0.05f, 0f), Vector3.zero, true);
                        Plugin.LogSource.LogInfo($"[manual] room {room.roomID}: set {it.preset?.name} down by the new cabinet");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.LogSource.LogWarning($"[manual] room {room.roomID}: could not move {it?.preset?.name}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Builds a placement that covers only the anchor tile; wallSide is used only in the log.
        /// Returns null, after logging, when AddFurnitureCustom gives nothing or throws.
        /// </summary>
        static FurnitureLocation Place(NewRoom room, NewNode node, int angle, Vector2 wallSide, FurniturePreset usePreset = null)
        {
            try
            {
                var plan = new PlayerApartmentController.FurniturePlacement();
                // usePreset lets the swap restore the short preset; otherwise the learned tall
                // preset is used.
                plan.preset = usePreset ?? preset;
                plan.anchorNode = node;
                plan.coversNodes = new Il2CppSystem.Collections.Generic.List<NewNode>();
                plan.coversNodes.Add(node);
                plan.angle = angle;
                plan.offset = Vector3.zero;

                var placed = room.AddFurnitureCustom(plan);
                if (placed == null) return null;

                // Interactables are created only if they do not exist yet. An error here is
                // swallowed and the placement still counts as successful.
                try { if (!placed.createdInteractables) placed.CreateInteractables(); } catch { }

                Plugin.LogSource.LogInfo($"[manual] room {room.roomID}: placed {plan.preset.name} at node {node.nodeCoord}, wall {wallSide}, angle {angle}");
                return placed;
            }
            catch (Exception ex)
            {
                Plugin.LogSource.LogWarning($"[manual] room {room.roomID}: placing at {node.nodeCoord} failed: {ex.Message}");
                return null;
            }
        }

        static bool Learn()
        {
            // A previous scan is reused even when it found nothing, so a city with no generated
            // tall cabinets keeps failing until Reset.
            if (angleForWall != null) return preset != null && angleForWall.Count > 0;

            angleForWall = new Dictionary<Vector2, int>();
            var perWall = new Dictionary<Vector2, Dictionary<int, int>>();

            var rooms = CityData.Instance.roomDictionary.GetEnumerator();
            while (rooms.MoveNext())
            {
                var furniture = rooms.Current.Value?.individualFurniture;
                for (var i = 0; furniture != null && i < furniture.Count; i++)
                {
                    var f = furniture[i];
                    // Only cabinets the game generated count; user-placed ones are skipped.
                    if (f?.furniture == null || f.furniture.name != TallCabinet || f.userPlaced) continue;
                    if (f.anchorNode?.wallDict == null) continue;
                    // The preset comes from the first qualifying cabinet, even one touching
                    // several walls or none. Only single-wall anchors vote on angles.
                    preset ??= f.furniture;
                    if (f.anchorNode.wallDict.Count != 1) continue;

                    var walls = f.anchorNode.wallDict.GetEnumerator();
                    while (walls.MoveNext())
                    {
                        if (!perWall.TryGetValue(walls.Current.Key, out var byAngle))
                            perWall[walls.Current.Key] = byAngle = new Dictionary<int, int>();
                        byAngle[f.angle] = byAngle.TryGetValue(f.angle, out var n) ? n + 1 : 1;
                    }
                }
            }

            foreach (var kv in perWall)
            {
                // The highest count wins, and because the comparison is strict, a tie keeps the
                // angle enumerated first. Example: votes of 3 for 90 and 1 for 270 on one side
                // yield 90.
                var best = 0;
                var bestN = -1;
                foreach (var a in kv.Value)
                {
                    if (a.Value > bestN) { best = a.Key; bestN = a.Value; }
                }
                angleForWall[kv.Key] = best;
            }

            return preset != null && angleForWall.Count > 0;
        }
    }
}
