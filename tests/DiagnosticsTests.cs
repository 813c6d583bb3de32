/*
 * Runs a small city with one diagnostics setting switched on and checks the lines it writes to the
 * log. The preset dump is expected to list each cluster allowed in a ControlRoom, with its rules
 * and the furniture each rule can place, and to count MicroCruncher furniture variants. The
 * pipeline dump is expected to reflect over game types, trace vanilla methods during the interior
 * load and the repair, and audit every control room before and after the repair. The city JSON
 * comes from the Game helpers and the config from an ini-style text, and whole log lines are
 * matched, log prefix included, so any change in wording breaks these tests.
 */
using Xunit;

namespace Tests;

/// <summary>The preset dump and the interactable pipeline dump.</summary>
public class DiagnosticsTests
{
    /// <summary>
    /// One OfficeDesk in the DeskAgainstWall cluster on a single tile; the dumps show it as the
    /// working desk, with one integrated MicroCruncher.
    /// </summary>
    private const string WorkingDesk = """{"furniture": "OfficeDesk", "cluster": "DeskAgainstWall", "tiles": [[0, 0]]}""";

    [Fact]
    public void PresetDumpNamesTheClustersEligibleForControlRooms()
    {
        var log = Game.Run(Game.City("\"buildings\": [" + Game.ControlRoomBuilding(1, WorkingDesk) + "]"),
            "[Diagnostics]\nDumpEligiblePresets = true\n");

        Assert.Contains("ControlRoom configuration: name=ControlRoom roomClass=ControlRoom roomType=Security", log);
        // The whole cluster line is matched, so adding, removing or reordering a field of the dump
        // breaks this assertion.
        Assert.Contains("  eligible cluster 'DeskAgainstWall': elements=1, disabled=False, essential=False, chance=0, priority=0, " +
            "roomSize=0..-1, skipNoInhabitants=True, companyOnlySkip=False, floor=False:0, floorRange=False:0..0, buildingResidences=False:0..0", log);
        // Three lines are matched as one string with the log prefix inside it, which pins their
        // order: the rule line is followed straight away by its furniture, CheapDesk before
        // OfficeDesk.
        Assert.Contains("    rule[0] class='Desk' important=False, chance=0, placements=0, facing=0, previousRequired=False, scoreBoost=0\n" +
            "[Info   :Control Room Fix]       furniture 'CheapDesk': integrated=0, subObjects=1\n" +
            "[Info   :Control Room Fix]       furniture 'OfficeDesk': integrated=1, subObjects=1\n", log);
        Assert.Contains("  eligible cluster 'Shelf'", log);
        Assert.DoesNotContain("class='Shelf'", log);
        // A cluster that the dump does not count as eligible for the ControlRoom preset must not
        // be printed at all.
        Assert.DoesNotContain("eligible cluster 'FilingCabinetTall'", log);
        Assert.Contains("  placed MicroCruncher furniture='OfficeDesk' cluster='DeskAgainstWall' roomPreset='ControlRoom'", log);
        // Three eligible clusters, but only the OfficeDesk placed in DeskAgainstWall counts as a
        // MicroCruncher variant.
        Assert.Contains("ControlRoom preset scan complete: 3 eligible clusters, 1 placed MicroCruncher furniture variants.", log);
    }

    [Fact]
    public void PresetDumpOfARoomClassThatNoClusterAllows()
    {
        // The only cluster passed allows just the Residence class, so the scan must finish with
        // zero of both counts instead of failing on an empty result.
        var log = Game.Run(Game.City("\"buildings\": [" + Game.ControlRoomBuilding(1) + "]",
            """{"name": "LivingRoom", "allowedRoomFilters": [{"roomClasses": ["Residence"]}]}"""),
            "[Diagnostics]\nDumpEligiblePresets = true\n");

        Assert.DoesNotContain("eligible cluster '", log);
        Assert.Contains("ControlRoom preset scan complete: 0 eligible clusters, 0 placed MicroCruncher furniture variants.", log);
    }

    [Fact]
    public void PipelineDumpTracesTheRepairAndAuditsBeforeAndAfterIt()
    {
        // Room 1 starts empty and room 2 holds the working desk, so room 2 appears in the
        // interior-start trace and the working-live line, while room 1 is the one repaired.
        var log = Game.Run(Game.City("\"buildings\": [" + Game.ControlRoomBuilding(1) + "," + Game.ControlRoomBuilding(2, WorkingDesk) + "]"),
            "[Diagnostics]\nDumpInteractablePipeline = true\n");

        // The probe first lists FurnitureLocation's methods, 4 of them here, before it installs
        // the traces.
        Assert.Contains("[probe] type FurnitureLocation\n[Info   :Control Room Fix] [probe]   methods (4): Void AssignOwner(", log);
        Assert.Contains("[probe] tracing NewRoom.AddFurniture(", log);
        Assert.Contains("[probe] installed 4 vanilla method traces.", log);
        Assert.Contains("[probe] InteriorCreator.StartLoading postfix;", log);
        Assert.Contains("[trace] NewRoom.AddFurniture phase=interior-start Room 2 (NewRoom)", log);
        Assert.Contains("[trace] NewRoom.AddFurniture phase=repair Room 1 (NewRoom)", log);
        Assert.Contains("[trace] FurnitureLocation.CreateInteractables phase=repair ", log);
        Assert.Contains("[working-preset] furniture='OfficeDesk' presetIntegrated=1[MicroCruncher] subObjects=1", log);
        Assert.Contains("[working-live] roomID=2 roomPreset='ControlRoom' ", log);
        // Room 1 goes from 0 to 4 pieces through the repair; the audit totals below, 1 and then 5,
        // add room 2's single desk to that.
        Assert.Contains("[before-repair] ControlRoom roomID=1 furniture=0", log);
        Assert.Contains("[after-repair] ControlRoom roomID=1 furniture=4", log);
        // The shelf gets its Blueprints as an interactable spawned on the furniture location, not
        // from its preset.
        Assert.Contains(" furniture='Shelf' cluster='Shelf' presetIntegrated=0[] subObjects=1 locationIntegrated=0[] locationSpawned=1[Blueprints]", log);
        Assert.Contains("=== Interactable audit before-repair complete: rooms=2, furniture=1 ===", log);
        Assert.Contains("=== Interactable audit after-repair complete: rooms=2, furniture=5 ===", log);
    }
}
