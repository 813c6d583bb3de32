/*
 * Checks the repair that runs at game start on control rooms of an existing city: missing
 * furniture is added from the clusters, the cheap desk is swapped for the working desk before it
 * is added, desks whose interactables were never made are rebuilt, and free slots are filled with
 * Blueprints, MicroCruncher and the rosters. Each test builds ControlRoom buildings with different
 * furniture or clusters and checks room contents through Game.Room and Game.FurnitureNames
 * alongside the log.
 */
using Xunit;

namespace Tests;

/// <summary>Repair of existing control rooms at game start.</summary>
public class RepairTests
{
    /// <summary>
    /// Lists each spawned interactable of the named furniture as parent:preset; Single throws when
    /// the room holds that furniture twice or not at all.
    /// </summary>
    private static string[] Spawned(int roomID, string furniture) =>
        Game.Room(roomID).individualFurniture.Single(piece => piece.furniture.name == furniture)
            .spawnedInteractables.Select(i => $"{i.subObject.parent}:{i.preset.name}").ToArray();

    [Fact]
    public void BrokenControlRoomGetsItsFurnitureAndFilledSlots()
    {
        // A Chair element is added to the desk cluster to show that only the desk is swapped for a
        // preferred preset.
        var deskWithChair = Game.Clusters.Replace("""[{"furnitureClass": "Desk"}]""", """[{"furnitureClass": "Desk"}, {"furnitureClass": "Chair"}]""");
        var log = Game.Run(Game.City("\"buildings\": [" + Game.ControlRoomBuilding(1) + "]", deskWithChair));

        Assert.Equal(["FilingCabinet", "OfficeChair", "OfficeDesk", "Shelf", "WallClock"], Game.FurnitureNames(1));
        // The cluster would add CheapDesk, but the working OfficeDesk takes its place before
        // AddFurniture.
        Assert.Contains("[repair-prefer] replaced furniture 'CheapDesk' with 'OfficeDesk' before AddFurniture.", log);
        Assert.DoesNotContain("replaced furniture 'OfficeChair'", log);
        Assert.Equal(["MicroCruncher"], Game.Room(1).individualFurniture.Single(p => p.furniture.name == "OfficeDesk")
            .integratedInteractables.Select(i => i.preset.name));
        Assert.Equal(["DeskTop:Blueprints"], Spawned(1, "OfficeDesk"));
        Assert.Equal(["Shelf1:Blueprints"], Spawned(1, "Shelf"));
        // The cabinet takes the CompanyRoster in its top drawer and the ResidentRoster in the
        // middle one.
        Assert.Equal(["TopDrawer:CompanyRoster", "MiddleDrawer:ResidentRoster"], Spawned(1, "FilingCabinet"));
        Assert.Contains("Existing-city ControlRoom repair changed 1 rooms.", log);
        Assert.Contains("[OK] ControlRoom roomID=1 ", log);
    }

    [Fact]
    public void WorkingRoomsAreLeftAloneAndOneCabinetIsAddedWhereNoneStands()
    {
        // No WallClock or FilingCabinetTall cluster exists here, so a repair can only use the
        // desk, the shelf and a short cabinet.
        const string clusters = """
            {"name": "DeskAgainstWall", "clusterElements": [{"furnitureClass": "Desk"}]},
            {"name": "Shelf", "clusterElements": [{"furnitureClass": "Shelf"}]},
            {"name": "FilingCabinetShort", "clusterElements": [{"furnitureClass": "FilingCabinetShort"}]}
            """;
        // Room 1 has a sofa that carries a MicroCruncher, room 2 is empty and room 3 has a tall
        // cabinet.
        var city = Game.City("\"buildings\": [" +
            Game.ControlRoomBuilding(1, """{"furniture": "Sofa", "tiles": [[0, 0]], "integratedInteractables": ["MicroCruncher"]}""") + "," +
            Game.ControlRoomBuilding(2) + "," +
            Game.ControlRoomBuilding(3, """{"furniture": "FilingCabinet", "cluster": "FilingCabinetTall", "tiles": [[0, 0]]}""") + "]", clusters);

        var log = Game.Run(city);

        // A room with a MicroCruncher counts as working and is left alone, even when it stands on
        // a sofa.
        Assert.Equal(["Sofa"], Game.FurnitureNames(1));
        Assert.Equal(["OfficeDesk", "Shelf", "ShortFilingCabinet"], Game.FurnitureNames(2));
        // Room 3 already has a cabinet, so no short one is added there.
        Assert.Equal(["FilingCabinet", "OfficeDesk", "Shelf"], Game.FurnitureNames(3));
        Assert.Contains("[Warning:Control Room Fix] Cannot repair room 2: cluster 'WallClock' was not found.", log);
        // The tall cabinet is tried first; the short one in room 2 is the fallback.
        Assert.Contains("[Warning:Control Room Fix] Cannot repair room 2: cluster 'FilingCabinetTall' was not found.", log);
        Assert.DoesNotContain("Cannot repair room 1", log);
        // Rooms 2 and 3 changed; room 1 did not.
        Assert.Contains("Existing-city ControlRoom repair changed 2 rooms.", log);
    }

    [Fact]
    public void DeskFallsBackToAnOccupiedTileWhenNoneIsFree()
    {
        // The room is 1 by 1, and the sofa takes its only tile.
        var city = Game.City("\"buildings\": [" +
            Game.ControlRoomBuilding(1, """{"furniture": "Sofa", "tiles": [[0, 0]]}""", "[1, 1]") + "]");

        var log = Game.Run(city);

        Assert.Equal(["OfficeDesk", "Sofa"], Game.FurnitureNames(1));
        // ignoreLimitations=True marks the retry for the desk once no normal placement fits.
        Assert.Contains("[repair-before-add] ControlRoom 1 cluster='DeskAgainstWall' ignoreLimitations=True", log);
        Assert.Contains("Added 'DeskAgainstWall' to ControlRoom 1 using fallback placement.", log);
        // Only the desk gets the fallback; the shelf is left out with a warning.
        Assert.Contains("[Warning:Control Room Fix] No valid 'Shelf' placement in ControlRoom 1.", log);
    }

    [Fact]
    public void DeskWhoseInteractablesWereNeverMadeIsRebuiltInPlace()
    {
        // The desk is present but its integrated list is empty, so the MicroCruncher it should
        // carry was never made.
        var city = Game.City("\"buildings\": [" + Game.ControlRoomBuilding(1,
            """{"furniture": "OfficeDesk", "cluster": "DeskAgainstWall", "tiles": [[0, 0]], "integratedInteractables": []}""") + "]");

        var log = Game.Run(city);

        Assert.Equal(["FilingCabinet", "OfficeDesk", "Shelf", "WallClock"], Game.FurnitureNames(1));
        Assert.Contains("Created missing desk interactables in ControlRoom 1.", log);
        // The desk is rebuilt where it stands, not added a second time.
        Assert.DoesNotContain("Added 'DeskAgainstWall'", log);
        Assert.Equal(["DeskTop:Blueprints"], Spawned(1, "OfficeDesk"));
        Assert.Contains("[OK] ControlRoom roomID=1 ", log);
    }

    [Fact]
    public void FillTakesFreshSlotsFirstThenStacksOnTheFirstMatchingSlot()
    {
        // The desk cluster holds only a Console, whose two slots are Left (0) and Right (1), as
        // the fill log shows.
        const string clusters = """{"name": "DeskAgainstWall", "clusterElements": [{"furnitureClass": "Console"}]}""";
        var city = Game.City("\"buildings\": [" + Game.ControlRoomBuilding(1) + "]", clusters);

        // Preferring the working desk would replace the Console, so that is turned off.
        var log = Game.Run(city, "[Fixes]\nPreferWorkingDeskPreset = false\n");

        // Four objects on two slots: the fresh slots are used first, MicroCruncher on Left and
        // Blueprints on Right, and the two rosters then stack on slot 0, the first matching slot.
        Assert.Equal(["Left:MicroCruncher", "Right:Blueprints", "Left:CompanyRoster", "Left:ResidentRoster"], Spawned(1, "Console"));
        Assert.Contains("[fill] room=1 furniture='Console' slot=1 parent='Right' created='Blueprints' reason=fresh-slot", log);
        Assert.Contains("[fill] room=1 furniture='Console' slot=0 parent='Left' created='CompanyRoster' reason=stacked-slot", log);
        Assert.Contains("[fill] room=1 furniture='Console' slots=2 created=4", log);
    }
}
