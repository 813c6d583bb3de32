/*
 * Loads the plug-in against a fresh game folder, checks the summary line it logs and the config
 * file it reads and writes back, and then runs a whole city to see that each patch fires when the
 * game calls the method it patches. Game.NewGameFolder takes the config text to start from, and
 * Game.ConfigFile is where the plug-in keeps it.
 */
using ControlRoomFix;
using Xunit;

namespace Tests;

public class LoadTests
{
    [Fact]
    public void ValueWrittenInConfigFileIsUsedAndMissingSettingsAreAdded()
    {
        var log = Game.Capture(() =>
        {
            Game.NewGameFolder("[Fixes]\nFileEveryResident = false\n");
            new Plugin().Load();
        });

        // Only FileEveryResident is written, as false; every other fix keeps its default in the
        // summary line.
        Assert.Contains("[Info   :Control Room Fix] Control Room Fix 1.3.0 loaded; fixes: ControlRoom generation=enabled, " +
            "existing ControlRooms=enabled, file every resident=disabled, duplicate City Hall=disabled, " +
            "interactable pipeline dump=disabled.", log);
        var file = File.ReadAllText(Game.ConfigFile);
        Assert.Contains("FileEveryResident = false", file);
        // A setting absent from the file is added with its description, type and default value
        // above it.
        Assert.Contains("## How many resident folders go in one drawer.\n# Setting type: Int32\n# Default value: 14\nResidentsPerDrawer = 14", file);
    }

    [Fact]
    public void MissingConfigFileIsWrittenWithEveryDefault()
    {
        Game.Capture(() =>
        {
            Game.NewGameFolder();
            new Plugin().Load();
        });

        var file = File.ReadAllText(Game.ConfigFile);
        string[] settings =
        [
            "[Fixes]", "EnableControlRoomGenerationFix = true", "GuaranteedControlRoomBuildings = CityHall,Townhouse,TownhouseShops",
            "RepairExistingControlRooms = true", "HireForVacantControlRooms = true", "EnableDuplicateCityHallLimitExperiment = false",
            "FileEveryResident = true", "ResidentsPerDrawer = 14", "TryAlternateInteractableOrdering = true",
            "PreferWorkingDeskPreset = true", "[Diagnostics]", "DumpEligiblePresets = false", "DumpInteractablePipeline = false"
        ];
        // Each setting is checked on its own, so neither their order nor their sections are pinned
        // down.
        Assert.All(settings, setting => Assert.Contains(setting, file));
    }

    [Fact]
    public void PatchesRunWhenTheGameCallsThePatchedMethods()
    {
        var city = Game.City("""
            "buildingPresets": [{"name": "CityHall"}],
            "addressPresets": [{"name": "CityHallOffice", "company": "CityHall"}],
            "buildings": [{"buildingID": 1, "preset": "CityHall", "addresses": [{"id": 1, "addressPreset": "CityHallOffice"}]}]
            """);

        // The City Hall experiment is off by default, so it is switched on to reach its patch.
        var log = Game.Run(city, "[Fixes]\nEnableDuplicateCityHallLimitExperiment = true\n");

        Assert.Contains("Guaranteed control rooms: 1 building types raised for the new city", log);
        Assert.Contains("ControlRoom generation fix prepared 1 furniture clusters.", log);
        Assert.Contains("City Hall generation fix found 1 eligible addresses", log);
        // The city has no ControlRoom, yet the scan still runs and reports 0/0.
        Assert.Contains("Control-room scan complete: 0/0 rooms lack essential contents.", log);
    }
}
