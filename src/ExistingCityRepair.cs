/*
 * Repairs ControlRoom rooms in an already generated city that have no MicroCruncher interactable.
 * Run scans every room in CityData, keeps those whose preset name is ControlRoom and that hold no
 * MicroCruncher, then first rebuilds interactables on an existing empty desk and then places any
 * missing desk, shelf, wall clock and one filing cabinet through the game's cluster placement.
 * Each placed piece gets its interactables created and its object spawned, and a spawned layer is
 * filled unless the shared skipFill flag is set by AddExtraCluster. Much of the code writes
 * diagnostic logs, and an optional probe tries other call orders when a piece ends up with no
 * integrated interactables.
 */
namespace ControlRoomFix;

internal static class ExistingCityRepair
{
    /// <summary>
    /// Static flag shared with CreateInteractables(NewRoom, ...); it is true only while
    /// AddExtraCluster runs, and the finally block clears it even if placement throws.
    /// </summary>
    private static bool skipFill;

    /// <summary>
    /// Cluster preset names that each repaired room must hold; matched case-insensitively against
    /// room furniture and the Toolbox cluster list.
    /// </summary>
    private static readonly string[] RequiredClusterNames =
    {
        "DeskAgainstWall",
        "Shelf",
        "WallClock"
    };

    /// <summary>
    /// Alternatives in order of preference: the tall cabinet is tried first, and the short one only
    /// if the tall cluster is missing or cannot be placed.
    /// </summary>
    private static readonly string[] FilingCabinetClusterNames =
    {
        "FilingCabinetTall",
        "FilingCabinetShort"
    };

    internal static void Run()
    {
        // CityData.Instance is not checked here, so it must already exist whenever these two are
        // ready.
        if (GenerationController.Instance == null || Toolbox.Instance == null)
        {
            Plugin.LogSource.LogWarning(
                "Existing-city repair skipped because generation systems are not ready.");
            return;
        }

        // Runs once before the room loop, so it takes effect ahead of every placement below.
        ControlRoomGenerationFix.Apply();

        // Counts rooms that received at least one new cluster; rebuilding interactables on an
        // existing desk alone does not count.
        var changed = 0;
        foreach (var entry in CityData.Instance.roomDictionary)
        {
            var room = entry.Value;
            // Rooms with no preset are skipped; the name comparison ignores case.
            if (room?.preset == null ||
                !ControlRoomScanner.PresetName(room.preset).Equals(
                    "ControlRoom", System.StringComparison.OrdinalIgnoreCase))
                continue;

            // A room that already has a MicroCruncher, integrated or spawned, is left completely
            // untouched.
            if (HasMicroCruncher(room))
                continue;

            // Runs before the cluster adds; since the existing desk still counts for HasCluster,
            // no second DeskAgainstWall is placed in that room.
            CreateMissingDeskInteractables(room);

            var roomChanged = false;
            // Each required cluster is tried on its own, so a failed shelf still lets the clock be
            // added.
            for (var i = 0; i < RequiredClusterNames.Length; i++)
            {
                if (TryAddMissingCluster(room, RequiredClusterNames[i]))
                    roomChanged = true;
            }

            // A real office theme uses either a tall or short cabinet. Add just one,
            // if the room does not already have either.
            if (TryAddOneFilingCabinet(room))
                roomChanged = true;

            if (roomChanged)
                changed++;
        }

        Plugin.LogSource.LogInfo($"Existing-city ControlRoom repair changed {changed} rooms.");
    }

    /// <summary>
    /// Returns true only when a cabinet was actually placed; false if one already exists or neither
    /// cluster could be found and placed.
    /// </summary>
    private static bool TryAddOneFilingCabinet(NewRoom room)
    {
        if (HasAnyFilingCabinet(room))
            return false;

        for (var i = 0; i < FilingCabinetClusterNames.Length; i++)
        {
            if (TryAddMissingCluster(room, FilingCabinetClusterNames[i]))
                return true;
        }

        return false;
    }

    private static bool HasAnyFilingCabinet(NewRoom room)
    {
        for (var i = 0; i < FilingCabinetClusterNames.Length; i++)
        {
            if (HasCluster(room, FilingCabinetClusterNames[i]))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Adds a cluster even if the room already has one, and suppresses the spawned-layer fill for
    /// the pieces it creates.
    /// </summary>
    internal static bool AddExtraCluster(NewRoom room, string clusterName)
    {
        skipFill = true;
        try
        {
            return TryAddMissingCluster(room, clusterName, true);
        }
        finally
        {
            skipFill = false;
        }
    }

    /// <summary>
    /// Returns false when the cluster is already present (unless duplicates are allowed), not in
    /// the Toolbox, or has no valid location; otherwise adds it and returns true.
    /// </summary>
    private static bool TryAddMissingCluster(NewRoom room, string clusterName, bool allowDuplicate = false)
    {
        if (!allowDuplicate && HasCluster(room, clusterName))
            return false;

        var cluster = FindCluster(clusterName);
        if (cluster == null)
        {
            Plugin.LogSource.LogWarning(
                $"Cannot repair room {room.roomID}: cluster '{clusterName}' was not found.");
            return false;
        }

        // Some large interior rooms may not have another normal empty cluster location.
        // Try normal placement first, then fall back only for DeskAgainstWall.
        var usedFallback = false;
        // The fourth argument is false for the normal search; only the desk gets a second search
        // with it true, and that choice is logged as ignoreLimitations and passed to AddFurniture.
        var chosen = GenerationController.Instance.GetBestFurnitureClusterLocation(
            room, cluster, false, false);

        if (chosen == null && clusterName == "DeskAgainstWall")
        {
            usedFallback = true;
            chosen = GenerationController.Instance.GetBestFurnitureClusterLocation(
                room, cluster, false, true);
        }

        if (chosen == null)
        {
            Plugin.LogSource.LogWarning(
                $"No valid '{clusterName}' placement in ControlRoom {room.roomID}.");
            return false;
        }

        // Logged before the desk swap so the before-prefer and after-add entries can be compared.
        LogChosenFurniture(room, clusterName, chosen, "before-prefer");

        // The preset swap has to happen before AddFurniture so the room records the replacement
        // desk.
        if (clusterName == "DeskAgainstWall")
            PreferDeskPresetWithMicroCruncher(chosen);

        Plugin.LogSource.LogInfo(
            $"[repair-before-add] ControlRoom {room.roomID} cluster='{clusterName}' " +
            $"ignoreLimitations={usedFallback}");

        room.AddFurniture(chosen, true, true, true, usedFallback);
        // Interactables are created only after the cluster is in the room, for every piece of the
        // cluster.
        CreateInteractables(room, chosen);
        LogChosenFurniture(room, clusterName, chosen, "after-add");

        Plugin.LogSource.LogInfo(
            $"Added '{clusterName}' to ControlRoom {room.roomID}" +
            (usedFallback ? " using fallback placement" : "") + ".");

        return true;
    }

    /// <summary>
    /// A null cluster list means nothing to create; address is null when the room's location is not
    /// a NewAddress, and ownership is then not assigned.
    /// </summary>
    private static void CreateInteractables(NewRoom room, FurnitureClusterLocation clusterLocation)
    {
        if (clusterLocation.clusterList == null)
            return;

        var address = room.gameLocation as NewAddress;

        for (var i = 0; i < clusterLocation.clusterList.Count; i++)
        {
            var furniture = clusterLocation.clusterList[i];
            if (furniture == null)
                continue;

            CreateInteractables(furniture, address);
            // Skipped only during AddExtraCluster.
            if (!skipFill)
                SpawnedLayerFill.FillSpawnedLayer(furniture, room.roomID);
        }
    }

    /// <summary>
    /// Repairs an already-added desk whose integrated interactable list
    /// remained completely empty.
    /// </summary>
    private static void CreateMissingDeskInteractables(NewRoom room)
    {
        // Called only for rooms without a MicroCruncher; it fills the spawned layer without
        // checking skipFill.
        if (room.individualFurniture == null)
            return;

        var address = room.gameLocation as NewAddress;

        for (var i = 0; i < room.individualFurniture.Count; i++)
        {
            var furniture = room.individualFurniture[i];
            if (furniture?.cluster?.cluster == null)
                continue;
            if (!ControlRoomScanner.PresetName(furniture.cluster.cluster).Equals(
                    "DeskAgainstWall", System.StringComparison.OrdinalIgnoreCase))
                continue;
            // A desk with two integrated interactables, neither a MicroCruncher, passes this check
            // but is then skipped by the count check below.
            if (ContainsMicroCruncher(furniture.integratedInteractables))
                continue;

            // This recovery path is specifically for a desk with no
            // integrated interactables at all.
            if ((furniture.integratedInteractables?.Count ?? 0) > 0)
                continue;

            Plugin.LogSource.LogInfo(
                $"[repair-before-existing-desk] ControlRoom {room.roomID} " +
                FurnitureInteractableAudit.Describe(furniture));

            CreateInteractables(furniture, address);
            SpawnedLayerFill.FillSpawnedLayer(furniture, room.roomID);
            Plugin.LogSource.LogInfo(
                $"Created missing desk interactables in ControlRoom {room.roomID}.");
        }
    }

    /// <summary>
    /// Fixed order: owner, create interactables, update integrated ownership, then spawn. The probe
    /// runs only when its config option is on and the piece still has no integrated instances.
    /// </summary>
    private static void CreateInteractables(FurnitureLocation furniture, NewAddress address)
    {
        if (address != null)
            furniture.AssignOwner(address, false);

        Plugin.LogSource.LogInfo($"[repair-before-create] {FurnitureInteractableAudit.Describe(furniture)}");
        furniture.CreateInteractables();
        furniture.UpdateIntegratedObjectOwnership();
        furniture.SpawnObject(true);
        Plugin.LogSource.LogInfo(
            $"[repair-after-create] {FurnitureInteractableAudit.Describe(furniture)}");

        // The alternate order is only tried when enabled as a diagnostic.
        if (Plugin.TryAlternateInteractableOrdering.Value &&
            !FurnitureInteractableAudit.HasIntegratedInstances(furniture))
        {
            TryAlternateInteractableOrdering(furniture);
        }
    }

    /// <summary>
    /// First repeats the three calls with spawning first; if that still yields none, invokes other
    /// parameterless methods by reflection one by one until one produces integrated instances.
    /// </summary>
    private static void TryAlternateInteractableOrdering(FurnitureLocation furniture)
    {
        // Probes whether spawning the object before creating its interactables
        // initializes the child data.
        Plugin.LogSource.LogInfo(
            "[repair-order-probe] current AssignOwner -> CreateInteractables -> " +
            "UpdateIntegratedObjectOwnership -> SpawnObject left integrated=0; trying " +
            "SpawnObject -> CreateInteractables.");

        furniture.SpawnObject(true);
        furniture.CreateInteractables();
        furniture.UpdateIntegratedObjectOwnership();

        Plugin.LogSource.LogInfo($"[repair-after-spawn-first] {FurnitureInteractableAudit.Describe(furniture)}");
        if (FurnitureInteractableAudit.HasIntegratedInstances(furniture))
            return;

        var definitions = FurnitureInteractableAudit.PresetDefinitionCount(furniture.furniture);
        Plugin.LogSource.LogInfo(
            "[repair-order-probe] spawn-first still integrated=0; " +
            $"presetIntegrated={definitions}. Invoking parameterless " +
            "FurnitureLocation methods whose names mention interactables.");

        // Each method is called with an empty argument array; an exception is logged and the loop
        // moves on to the next method.
        foreach (var method in VanillaInteractableApiProbe.ParameterlessInteractableMethods(furniture))
        {
            // Do not re-run any of the three methods whose full sequence has
            // just been tested.
            if (method.Name.Equals("CreateInteractables", System.StringComparison.Ordinal) ||
                method.Name.Equals("SpawnObject", System.StringComparison.Ordinal) ||
                method.Name.Equals("UpdateIntegratedObjectOwnership", System.StringComparison.Ordinal))
            {
                continue;
            }

            try
            {
                // Phase is restored to "repair" on both exits, the early return and the end of the
                // loop.
                InteractableCreationTrace.Phase = "repair-invoke-" + method.Name;
                method.Invoke(furniture, System.Array.Empty<object>());
                Plugin.LogSource.LogInfo(
                    $"[repair-after-invoke {method.Name}] " + FurnitureInteractableAudit.Describe(furniture));
            }
            catch (System.Exception ex)
            {
                Plugin.LogSource.LogWarning(
                    $"[repair-order-probe] {method.Name} failed: {ex.Message}");
            }

            if (FurnitureInteractableAudit.HasIntegratedInstances(furniture))
            {
                Plugin.LogSource.LogInfo(
                    $"[repair-order-probe] {method.Name} produced integrated interactables.");
                InteractableCreationTrace.Phase = "repair";
                return;
            }
        }

        InteractableCreationTrace.Phase = "repair";
    }

    /// <summary>
    /// Logs each piece of a chosen cluster location, or a single line when it has no piece list.
    /// </summary>
    private static void LogChosenFurniture(
        NewRoom room,
        string clusterName,
        FurnitureClusterLocation location,
        string phase)
    {
        if (location.clusterList == null)
        {
            Plugin.LogSource.LogInfo(
                $"[repair-chosen {phase}] ControlRoom {room.roomID} cluster='{clusterName}' " +
                "clusterList=<none>");
            return;
        }

        Plugin.LogSource.LogInfo(
            $"[repair-chosen {phase}] ControlRoom {room.roomID} cluster='{clusterName}' " +
            $"pieces={location.clusterList.Count}");

        for (var i = 0; i < location.clusterList.Count; i++)
        {
            var furniture = location.clusterList[i];
            if (furniture == null)
                continue;

            Plugin.LogSource.LogInfo(
                $"[repair-chosen {phase}]   {FurnitureInteractableAudit.Describe(furniture)}");

            // This is a warning only and does not block the add. It shows up in the after-add pass
            // for pieces other than the desk, and for the desk when PreferWorkingDeskPreset is off
            // or found no replacement.
            if (clusterName == "DeskAgainstWall" &&
                furniture.furniture != null &&
                !FurnitureInteractableAudit.PresetDefines(furniture.furniture, "MicroCruncher"))
            {
                Plugin.LogSource.LogWarning(
                    $"[repair-chosen {phase}] DeskAgainstWall selected furniture " +
                    $"'{ControlRoomScanner.PresetName(furniture.furniture)}' " +
                    "with no MicroCruncher preset definition.");
            }
        }
    }

    /// <summary>
    /// Does nothing unless the PreferWorkingDeskPreset option is on and the location has pieces.
    /// </summary>
    private static void PreferDeskPresetWithMicroCruncher(FurnitureClusterLocation location)
    {
        if (!Plugin.PreferWorkingDeskPreset.Value || location.clusterList == null)
            return;

        // One replacement preset is found and reused for every matching piece.
        var replacement = WorkingReferenceAudit.FindDeskPresetWithMicroCruncher();
        if (replacement == null)
        {
            Plugin.LogSource.LogWarning(
                "[repair-prefer] no Toolbox furniture preset defines a MicroCruncher.");
            return;
        }

        Plugin.LogSource.LogInfo(
            "[repair-prefer] candidate " +
            FurnitureInteractableAudit.DescribeFurniturePreset(replacement));

        for (var i = 0; i < location.clusterList.Count; i++)
        {
            var furniture = location.clusterList[i];
            // Only the desk piece is swapped; a chair, lamp or other part of the cluster keeps its
            // preset.
            if (furniture == null || FurnitureInteractableAudit.PresetDefines(
                    furniture.furniture, "MicroCruncher") ||
                ControlRoomScanner.PresetName(furniture.furniture)
                    .IndexOf("desk", System.StringComparison.OrdinalIgnoreCase) < 0)
                continue;

            var old = ControlRoomScanner.PresetName(furniture.furniture);
            furniture.furniture = replacement;
            Plugin.LogSource.LogInfo(
                $"[repair-prefer] replaced furniture '{old}' with " +
                $"'{ControlRoomScanner.PresetName(replacement)}' before AddFurniture.");
        }
    }

    /// <summary>
    /// Linear search of the Toolbox list; the first case-insensitive name match wins, and null
    /// means none.
    /// </summary>
    private static FurnitureCluster FindCluster(string name)
    {
        for (var i = 0; i < Toolbox.Instance.allFurnitureClusters.Count; i++)
        {
            var cluster = Toolbox.Instance.allFurnitureClusters[i];
            if (cluster != null &&
                ControlRoomScanner.PresetName(cluster).Equals(
                    name, System.StringComparison.OrdinalIgnoreCase))
            {
                return cluster;
            }
        }

        return null;
    }

    /// <summary>
    /// True when any piece in the room comes from a cluster with this preset name, so a single
    /// piece of the cluster is enough.
    /// </summary>
    private static bool HasCluster(NewRoom room, string clusterName)
    {
        if (room.individualFurniture == null)
            return false;

        for (var i = 0; i < room.individualFurniture.Count; i++)
        {
            var cluster = room.individualFurniture[i]?.cluster?.cluster;
            if (cluster != null &&
                ControlRoomScanner.PresetName(cluster).Equals(
                    clusterName, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Looks at both integrated and spawned interactables of every piece in the room.
    /// </summary>
    private static bool HasMicroCruncher(NewRoom room)
    {
        if (room.individualFurniture == null)
            return false;

        for (var i = 0; i < room.individualFurniture.Count; i++)
        {
            var furniture = room.individualFurniture[i];
            if (furniture == null)
                continue;

            if (ContainsMicroCruncher(furniture.integratedInteractables) ||
                ContainsMicroCruncher(furniture.spawnedInteractables))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A null list returns false, and null entries or entries without a preset are skipped.
    /// </summary>
    private static bool ContainsMicroCruncher(
        Il2CppSystem.Collections.Generic.List<Interactable> interactables)
    {
        if (interactables == null)
            return false;

        for (var i = 0; i < interactables.Count; i++)
        {
            var interactable = interactables[i];
            if (interactable?.preset != null &&
                ControlRoomScanner.PresetName(interactable.preset).Equals(
                    "MicroCruncher", System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
