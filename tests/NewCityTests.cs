/*
 * Runs new cities and checks four fixes by both game state and log. Building presets named in
 * GuaranteedControlRoomBuildings get a control-room range whose minimum is at least 1; furniture
 * clusters that skip uninhabited addresses are told not to skip ControlRoom; with the experiment
 * on, the CityHall company limits grow to the number of addresses that can hold a City Hall
 * company; and the scan grades every control room and reports its company. The state is read back
 * after Game.Run from Resources and from the Toolbox and CityData singletons.
 */
using ControlRoomFix;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>Guaranteed control rooms, the generation fix, the City Hall experiment and the scan.</summary>
public class NewCityTests
{
    /// <summary>
    /// CityHall and Shop start at 0..0, Townhouse at 0..2 and Bank at 2..3; the one building uses
    /// the CityHall preset, so its range can also be read through an address.
    /// </summary>
    private const string BuildingPresets = """
        "buildingPresets": [{"name": "CityHall", "controlRoomRange": [0, 0]}, {"name": "Townhouse", "controlRoomRange": [0, 2]},
                            {"name": "Bank", "controlRoomRange": [2, 3]}, {"name": "Shop", "controlRoomRange": [0, 0]}],
        "buildings": [{"buildingID": 1, "preset": "CityHall", "addresses": [{"id": 1}]}]
        """;

    /// <summary>
    /// The vector holds the minimum in x and the maximum in y, as the asserts below read it.
    /// </summary>
    private static Vector2 Range(string preset) =>
        Resources.FindObjectsOfTypeAll<BuildingPreset>().Single(p => p.name == preset).controlRoomRange;

    [Fact]
    public void NamedBuildingPresetsGetAtLeastOneControlRoom()
    {
        // The list has odd spacing and case and an empty entry; the expected results show names
        // matched regardless of case and surrounding spaces, and blanks dropped.
        var log = Game.Run(Game.City(BuildingPresets), "[Fixes]\nGuaranteedControlRoomBuildings =  cityhall, ,Townhouse ,BANK\n");

        // Only a minimum of 0 is raised: 0..0 becomes 1..1 and 0..2 becomes 1..2, Bank's 2..3
        // already guarantees rooms and stays, and Shop is not named.
        Assert.Equal(new Vector2(1, 1), Range("CityHall"));
        Assert.Equal(new Vector2(1, 2), Range("Townhouse"));
        Assert.Equal(new Vector2(2, 3), Range("Bank"));
        Assert.Equal(new Vector2(0, 0), Range("Shop"));
        // Reading the range through the address directory must give the raised value too.
        Assert.Equal(new Vector2(1, 1), CityData.Instance.addressDirectory[0].building.preset.controlRoomRange);
        Assert.Contains("Control rooms for CityHall: 0-0 -> 1-1", log);
        Assert.Contains("Control rooms for Townhouse: 0-2 -> 1-2", log);
        // Bank is named but was not raised, so only 2 building types are counted.
        Assert.Contains("Guaranteed control rooms: 2 building types raised for the new city", log);
    }

    [Fact]
    public void EmptyBuildingListChangesNoRange()
    {
        // An empty value changes nothing and writes no summary line.
        var log = Game.Run(Game.City(BuildingPresets), "[Fixes]\nGuaranteedControlRoomBuildings =\n");

        Assert.Equal(new Vector2(0, 0), Range("CityHall"));
        Assert.Equal(new Vector2(0, 2), Range("Townhouse"));
        Assert.DoesNotContain("Guaranteed control rooms", log);
    }

    /// <summary>
    /// Desk allows Office and a lower-case controlroom, Shelf already exempts Office, Clock does
    /// not skip, Sofa is not allowed in control rooms and Cabinet already exempts ControlRoom.
    /// </summary>
    private const string GenerationClusters = """
        {"name": "Desk", "skipIfNoAddressInhabitants": true,
         "allowedRoomFilters": [{"roomClasses": ["Office"]}, {"roomClasses": ["controlroom"]}]},
        {"name": "Shelf", "skipIfNoAddressInhabitants": true, "allowedRoomFilters": [{"roomClasses": ["ControlRoom"]}],
         "dontSkipNoInhabitantsIfIn": ["Office"]},
        {"name": "Clock", "allowedRoomFilters": [{"roomClasses": ["ControlRoom"]}]},
        {"name": "Sofa", "skipIfNoAddressInhabitants": true, "allowedRoomFilters": [{"roomClasses": ["Office"]}]},
        {"name": "Cabinet", "skipIfNoAddressInhabitants": true, "allowedRoomFilters": [{"roomClasses": ["ControlRoom"]}],
         "dontSkipNoInhabitantsIfIn": ["ControlRoom"]}
        """;

    /// <summary>
    /// Null when the cluster has no exemption list at all, which is how Clock and Sofa must stay.
    /// </summary>
    private static string[]? DontSkip(string cluster) =>
        Toolbox.Instance.allFurnitureClusters.Single(c => c.name == cluster).dontSkipNoInhabitantsIfIn?.Select(c => c.name).ToArray();

    [Fact]
    public void ClustersThatSkipUninhabitedAddressesNoLongerSkipControlRoomsOnce()
    {
        var log = Game.Run(Game.City("\"buildings\": []", GenerationClusters));

        // The exemption is added under the class name as the room filter spells it, lower case
        // included.
        Assert.Equal(["controlroom"], DontSkip("Desk"));
        // The existing entry is kept and ControlRoom is added after it.
        Assert.Equal(["Office", "ControlRoom"], DontSkip("Shelf"));
        Assert.Null(DontSkip("Clock"));
        Assert.Null(DontSkip("Sofa"));
        // Cabinet already lists ControlRoom, so it is left alone and not counted among the 2.
        Assert.Equal(["ControlRoom"], DontSkip("Cabinet"));
        Assert.Contains("ControlRoom generation fix enabled cluster 'Desk'.", log);
        Assert.Contains("ControlRoom generation fix enabled cluster 'Shelf'.", log);
        Assert.Contains("ControlRoom generation fix prepared 2 furniture clusters.", log);
        // The repair at game start runs the fix again; it adds nothing the second time.
        Assert.Contains("ControlRoom generation fix prepared 0 furniture clusters.", log);
    }

    [Fact]
    public void GenerationFixOffChangesNoCluster()
    {
        // The repair is turned off as well, because at game start it runs the generation fix
        // again.
        var log = Game.Run(Game.City("\"buildings\": []", GenerationClusters),
            "[Fixes]\nEnableControlRoomGenerationFix = false\nRepairExistingControlRooms = false\n");

        Assert.Null(DontSkip("Desk"));
        Assert.Equal(["Office"], DontSkip("Shelf"));
        Assert.DoesNotContain("ControlRoom generation fix", log);
    }

    private static string CityHall(string limits, params string[] companyPresets)
    {
        // Each company preset goes to address i + 1 with company ID i + 1 on the CityHallOffice
        // address preset; the Lobby at 99 carries no company.
        var addresses = companyPresets.Select((preset, i) =>
            $"{{\"id\": {i + 1}, \"addressPreset\": \"CityHallOffice\", \"company\": {{\"companyID\": {i + 1}, \"preset\": \"{preset}\"}}}},");
        return Game.City($$"""
            "buildingPresets": [{"name": "CityHall"}],
            "companyPresets": [{"name": "CityHall", {{limits}}}],
            "addressPresets": [{"name": "CityHallOffice", "company": "CityHall"}, {"name": "Lobby"}],
            "buildings": [{"buildingID": 1, "preset": "CityHall", "addresses": [{{string.Concat(addresses)}} {"id": 99, "addressPreset": "Lobby"}]}]
            """);
    }

    private const string Experiment = "[Fixes]\nEnableDuplicateCityHallLimitExperiment = true\n";

    private static CompanyPreset CityHallPreset() => Resources.FindObjectsOfTypeAll<CompanyPreset>().Single(p => p.name == "CityHall");

    [Fact]
    public void CityHallLimitsGrowToEligibleAddresses()
    {
        // Three CityHallOffice addresses each hold a CityHall company, so the 1..1 limits become
        // 3..3.
        var log = Game.Run(CityHall("\"minimumNumber\": 1, \"maximumNumber\": 1", "CityHall", "CityHall", "CityHall"), Experiment);

        Assert.Equal((3, 3), (CityHallPreset().minimumNumber, CityHallPreset().maximumNumber));
        Assert.Contains("City Hall generation fix found 3 eligible addresses; 'CityHall' company limits changed from 1..1 to 3..3.", log);
        Assert.Contains("[OK] City Hall generation: buildings=1, eligibleCompanyAddresses=3, assignedCompanies=3.", log);
    }

    [Fact]
    public void CityHallLimitsAreNeverLoweredAndScaleFromTheFirstValues()
    {
        var log = Game.Run(CityHall("\"minimumNumber\": 2, \"maximumNumber\": 5", "CityHall", "CityHall", "CityHall"), Experiment);
        // StartLoading is run a second time so the fix runs again over the same preset.
        log += Game.Capture(() => CitizenCreator.Instance.StartLoading());

        Assert.Equal((3, 5), (CityHallPreset().minimumNumber, CityHallPreset().maximumNumber));
        // The message appears once per run and both times from 2..5, so the second run works from
        // the first values seen and not from 3..5; the maximum stays 5 because it is already above
        // 3.
        Assert.Equal(2, log.Split("changed from 2..5 to 3..5.").Length - 1);
    }

    [Fact]
    public void CityHallResultIsBrokenUnlessEveryEligibleAddressHasACityHallCompany()
    {
        // Without the experiment the limits stay 1..1, and the Bank company on the second eligible
        // address leaves 1 of 2 assigned, which counts as broken.
        var log = Game.Run(CityHall("\"minimumNumber\": 1, \"maximumNumber\": 1", "CityHall", "Bank"));

        Assert.Equal((1, 1), (CityHallPreset().minimumNumber, CityHallPreset().maximumNumber));
        Assert.Contains("[BROKEN] City Hall generation: buildings=1, eligibleCompanyAddresses=2, assignedCompanies=1.", log);

        // No company presets are passed, so no address is eligible, and zero eligible addresses is
        // also reported as broken.
        log = Game.Run(CityHall("\"minimumNumber\": 1, \"maximumNumber\": 1"), Experiment);

        Assert.Contains("City Hall generation fix found no eligible City Hall company addresses.", log);
        Assert.Contains("[BROKEN] City Hall generation: buildings=1, eligibleCompanyAddresses=0, assignedCompanies=0.", log);
    }

    /// <summary>
    /// Repair, hiring and roster filing are turned off so that the scan sees the rooms as
    /// generated.
    /// </summary>
    private const string ScanOnly = "[Fixes]\nRepairExistingControlRooms = false\nHireForVacantControlRooms = false\nFileEveryResident = false\n";

    [Fact]
    public void ScanReportsEachControlRoomWithItsCompany()
    {
        var city = Game.City("""
            "buildings": [
              {"buildingID": 1, "addresses": [{"id": 1, "company": {"companyID": 7, "name": "Watch", "posts": ["Guard", "Clerk"]}, "rooms": [
                {"roomID": 1, "name": "Working", "preset": "ControlRoom", "size": [3, 3],
                 "furniture": [{"furniture": "OfficeDesk", "tiles": [[0, 0]], "spawnedInteractables": [{"preset": "Blueprints", "slot": 0}]}]},
                {"roomID": 3, "name": "Office", "preset": "Office"}]}]},
              {"buildingID": 2, "addresses": [{"id": 2, "rooms": [
                {"roomID": 2, "name": "Blueprints on the floor", "preset": "ControlRoom", "size": [2, 1], "worldObjects": ["Blueprints"],
                 "furniture": [{"furniture": "OfficeDesk", "tiles": [[0, 0]]}]}]}]}],
            "citizens": [{"humanID": 1, "job": {"company": 7, "post": "Clerk"}}]
            """);

        var log = Game.Run(city, ScanOnly);

        // Room 1 is 3 by 3, so it has 9 nodes; its two objects are the spawned Blueprints and a
        // MicroCruncher, and company 7 has 2 posts, of which human 1 fills the Clerk.
        Assert.Contains("[OK] ControlRoom roomID=1 name='Working' nodes=9 furniture=1 objects=2\n" +
            "[Info   :Control Room Fix] [scan] room=1 company=Watch id=7 posts=2 filled=1\n" +
            "[Info   :Control Room Fix]   furniture: OfficeDesk\n" +
            "[Info   :Control Room Fix]   objects: Blueprints, MicroCruncher\n", log);
        // Room 2 holds the same two objects but is graded broken, with the Blueprints lying loose
        // in the room; having no company, its scan line prints null in every field.
        Assert.Contains("[BROKEN] ControlRoom roomID=2 name='Blueprints on the floor' nodes=2 furniture=1 objects=2\n" +
            "[Info   :Control Room Fix] [scan] room=2 company=null id=null posts=null filled=null\n", log);
        // Room 3 is an Office and is never scanned.
        Assert.DoesNotContain("roomID=3", log);
        Assert.Contains("Control-room scan complete: 1/2 rooms lack essential contents.", log);
    }

    [Fact]
    public void ScanOnlyWarnsBeforeTheCityIsLoaded()
    {
        // The loaders are called one after another by hand and OnStartGame follows at once; the
        // expected warning shows that the scan takes loading or pre-simulation to be still active
        // here and reports no result.
        var log = Game.Capture(() =>
        {
            Game.NewGameFolder(ScanOnly);
            File.WriteAllText("city.json", Game.City("\"buildings\": [" + Game.ControlRoomBuilding(1) + "]"));
            new Plugin().Load();
            CityFile.Load("city.json");
            CityConstructor.Instance.GenerateNewCity();
            InteriorCreator.Instance.StartLoading();
            CitizenCreator.Instance.StartLoading();
            MurderController.Instance.OnStartGame();
        });

        Assert.Contains("[Warning:Control Room Fix] Skipped control-room scan because city loading or pre-simulation is still active.", log);
        Assert.DoesNotContain("Control-room scan complete", log);
    }
}
