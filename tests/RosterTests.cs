/*
 * Checks that every resident of a building is filed in the filing cabinets of its control room.
 * Residents are ordered by floor and then by flat name, and each drawer takes ResidentsPerDrawer
 * of them, one page per resident; a drawer's roster is multi-page evidence keyed ResidentRoster
 * plus the building ID, with _1, _2 added for later drawers, and each page holds the resident file
 * keyed ResidentFile plus the human ID. Drawers and cabinets are added when too few stand, tall
 * cabinets are placed by hand away from doors or swapped for short ones, and a second run rewrites
 * the pages without adding evidence.
 */
using Xunit;

namespace Tests;

/// <summary>Filing every resident of a building in its control room's cabinets.</summary>
public class RosterTests
{
    private const string HiringAndRepairOff = "[Fixes]\nRepairExistingControlRooms = false\nHireForVacantControlRooms = false\n";

    /// <summary>
    /// Building 1: flats 11 ("Flat B", floor 1), 12 ("Flat A", floor 1) and 13 ("Flat A", floor 0), the residents
    /// spread over them in that order, and control room 14 with the furniture given.
    /// </summary>
    private static string Townhouse(int residents, string furniture = "", string buildings = "", string clusters = Game.Clusters)
    {
        // Residents are spread over flats 11, 12 and 13 by (id - 1) * 3 / residents in integer
        // maths; with 30 residents, IDs 1 to 10 live in 11, 11 to 20 in 12 and 21 to 30 in 13.
        var citizens = Enumerable.Range(1, residents).Select(id =>
            $$"""{"humanID": {{id}}, "name": "Resident {{id}}", "home": {{11 + (id - 1) * 3 / residents}}}""");
        return Game.City($$$"""
            "buildings": [{"buildingID": 1, "name": "Townhouse", "addresses": [
              {"id": 11, "name": "Flat B", "floor": 1}, {"id": 12, "name": "Flat A", "floor": 1}, {"id": 13, "name": "Flat A", "floor": 0},
              {"id": 14, "name": "Lobby", "rooms": [{"roomID": 14, "preset": "ControlRoom", "size": [3, 3],
                "furniture": [{{{furniture}}}]}]}]} {{{buildings}}}],
            "citizens": [{{{string.Join(",", citizens)}}}]
            """, clusters);
    }

    /// <summary>
    /// Throws when the key is missing or the evidence is not multi-page.
    /// </summary>
    private static EvidenceMultiPage Roster(string id) => (EvidenceMultiPage)GameplayController.Instance.evidenceDictionary[id];

    private static string[] Pages(string id) => Roster(id).pageContent.Select(page => page.content).ToArray();

    private static string[] Names(params int[] ids) => ids.Select(id => $"Resident {id}").ToArray();

    private static string[] Drawers(int roomID) => Game.Room(roomID).individualFurniture
        .SelectMany(piece => piece.spawnedInteractables.Select(i => $"{piece.furniture.name}:{i.subObject.parent}:{i.preset.name}"))
        .ToArray();

    [Fact]
    public void EveryResidentIsFiledOverAsManyDrawersAsNeeded()
    {
        var log = Game.Run(Townhouse(30), HiringAndRepairOff);

        var rosters = new[] { "ResidentRoster1", "ResidentRoster1_1", "ResidentRoster1_2" }.Select(id => Roster(id).pageContent.ToArray()).ToArray();
        // 30 residents at the default 14 per drawer give 14, 14 and 2 pages.
        Assert.Equal([14, 14, 2], rosters.Select(pages => pages.Length));
        var pages = rosters.SelectMany(roster => roster).ToArray();
        // Floor 0's "Flat A" (13) comes first, then on floor 1 "Flat A" (12) before "Flat B" (11).
        Assert.Equal([.. Enumerable.Repeat(13, 10), .. Enumerable.Repeat(12, 10), .. Enumerable.Repeat(11, 10)],
            pages.Select(page => page.evidence[0].controller.home.id));
        Assert.All(pages, page =>
        {
            var file = Assert.Single(page.evidence);
            // The page's evidence is the same file object that the evidence dictionary keeps under
            // its human ID.
            Assert.Same(GameplayController.Instance.evidenceDictionary["ResidentFile" + file.controller.humanID], file);
            Assert.Equal(file.controller.GetCitizenName(), page.content);
        });
        Assert.Equal(30, pages.Select(page => page.content).Distinct().Count());
        // The room had no cabinet, so one FilingCabinet is added and its three drawers are used
        // top to bottom.
        Assert.Equal(["FilingCabinet:TopDrawer:ResidentRoster", "FilingCabinet:MiddleDrawer:ResidentRoster", "FilingCabinet:BottomDrawer:ResidentRoster"],
            Drawers(14));
        // The cabinet's second drawer holds the _1 roster, so drawers follow the roster order.
        Assert.Same(Roster("ResidentRoster1_1"), Game.Room(14).individualFurniture[0].spawnedInteractables[1].evidence);
        Assert.Contains("[roster] building Townhouse: 30 residents, 3 drawers needed, 3 in room 14", log);
        Assert.Contains("[roster] 1 buildings, 30 residents filed, 30 new resident files, 3 drawers and 1 cabinets added.", log);
    }

    [Fact]
    public void SecondRunRewritesThePagesAndReconnectsFilesWithoutAddingEvidence()
    {
        // With three residents the homes are 11, 12 and 13 for IDs 1, 2 and 3, so at two per
        // drawer 3 (floor 0) and 2 (Flat A) fill the first drawer and 1 the second.
        Game.Run(Townhouse(3), HiringAndRepairOff + "ResidentsPerDrawer = 2\n");
        var evidence = GameplayController.Instance.evidenceDictionary.Count;
        var file = GameplayController.Instance.evidenceDictionary["ResidentFile2"];
        // Cutting the file's link to its citizen checks that the second run restores it.
        file.controller = null;

        var log = Game.Capture(() => MurderController.Instance.OnStartGame());

        Assert.Equal(Names(3, 2), Pages("ResidentRoster1"));
        Assert.Equal(Names(1), Pages("ResidentRoster1_1"));
        // The rerun rewrites pages and links but creates no evidence.
        Assert.Equal(evidence, GameplayController.Instance.evidenceDictionary.Count);
        Assert.Equal(2, file.controller.humanID);
        Assert.Equal(2, Drawers(14).Length);
        Assert.Contains("[roster] 1 buildings, 3 residents filed, 0 new resident files, 0 drawers and 0 cabinets added.", log);
    }

    [Fact]
    public void ZeroPerDrawerIsOneAndShortCabinetsFileOnlyInTheirBottomDrawer()
    {
        const string shortCabinet = """
            {"furniture": "ShortFilingCabinet", "cluster": "FilingCabinetShort", "tiles": [[0, 0]],
             "spawnedInteractables": [{"preset": "ResidentRoster", "slot": 0}]}
            """;
        var clusters = """{"name": "FilingCabinetShort", "clusterElements": [{"furnitureClass": "FilingCabinetShort"}]}""";

        // A per-drawer value of 0 acts as 1, so two residents need two drawers; the short cabinet
        // files only in its bottom drawer, and with no tall-cabinet cluster given a second short
        // cabinet is added.
        var log = Game.Run(Townhouse(2, shortCabinet, clusters: clusters), HiringAndRepairOff + "ResidentsPerDrawer = 0\n");

        Assert.Equal(["ShortFilingCabinet:BottomDrawer:ResidentRoster", "ShortFilingCabinet:BottomDrawer:ResidentRoster"], Drawers(14));
        // The roster the short cabinet held in slot 0 is removed as unreadable.
        Assert.Contains("removing unreadable roster", log);
        // Resident 2 (Flat A) comes before Resident 1 (Flat B) on the same floor.
        Assert.Equal(Names(2), Pages("ResidentRoster1"));
        Assert.Equal(Names(1), Pages("ResidentRoster1_1"));
        Assert.Contains("[roster] 1 buildings, 2 residents filed, 2 new resident files, 2 drawers and 1 cabinets added.", log);
    }

    [Fact]
    public void TallCabinetsArePlacedByHandAwayFromDoorsOrSwappedForShortOnes()
    {
        // A tall cabinet the game placed against a north wall (side 0,1) at angle 180 teaches the angle.
        const string others = """
            , {"buildingID": 2, "addresses": [{"id": 21, "rooms": [
                {"roomID": 21, "preset": "Office", "size": [3, 3], "furniture": [{"furniture": "FilingCabinet", "tiles": [[1, 2]], "angle": 180}]}]}]},
              {"buildingID": 3, "addresses": [{"id": 31, "rooms": [{"roomID": 31, "preset": "ControlRoom",
                "furniture": [{"furniture": "ShortFilingCabinet", "cluster": "FilingCabinetShort", "tiles": [[0, 0]], "angle": 90,
                               "spawnedInteractables": [{"preset": "ResidentRoster", "slot": 1}, {"preset": "CompanyRoster", "slot": 0}]}]}]}]}
            """;
        // Room 14 becomes 3 by 1 with a door on the -x side of node (0, 0), and resident 9 lives
        // in building 3, whose control room holds only a short cabinet.
        var city = Townhouse(2, buildings: others, clusters: """{"name": "DeskAgainstWall"}""")
            .Replace("\"size\": [3, 3],\n", "\"size\": [3, 1], \"doors\": [{\"at\": [0, 0], \"side\": [-1, 0]}],\n")
            .Replace("\"citizens\": [", "\"citizens\": [{\"humanID\": 9, \"home\": 31},");

        // One per drawer: building 1 needs two drawers and building 3 one.
        var log = Game.Run(city, HiringAndRepairOff + "ResidentsPerDrawer = 1\n");

        // The tall cabinet stands at node (1, 0, 0), off the door's node, against wall (0, 1),
        // with the angle 180 learned from the office cabinet.
        Assert.Contains("[manual] room 14: placed FilingCabinet at node (1, 0, 0), wall (0, 1), angle 180", log);
        Assert.Equal(2, Drawers(14).Length);
        Assert.Contains("[manual] room 31: swapping short cabinet", log);
        // The tall cabinet takes the short one's node and its angle of 90.
        Assert.Contains("[manual] room 31: placed FilingCabinet at node (0, 0, 0), wall (0, 0), angle 90", log);
        Assert.Contains("[manual] room 31: set CompanyRoster down by the new cabinet", log);
        Assert.Equal(["FilingCabinet"], Game.FurnitureNames(31));
        // The CompanyRoster from the removed short cabinet stays in the room as a loose object.
        Assert.Equal(["CompanyRoster"], Game.Room(31).worldObjects.Select(i => i.preset.name));
        Assert.Equal(["FilingCabinet:TopDrawer:ResidentRoster"], Drawers(31));
    }
}
