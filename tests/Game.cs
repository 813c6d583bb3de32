using System.Text;
using ControlRoomFix;
using HarmonyLib;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Runs the example's start (BepInEx's part, then the game's) in a fresh game folder, one run at a
/// time, and returns what the plug-in logged.
/// </summary>
internal static class Game
{
    internal const string ConfigFile = "BepInEx/config/alnotra.sod.controlroomfix.cfg";

    /// <summary>Presets shared by the test cities: desks, chair, shelf, clock, cabinets and their slots.</summary>
    private const string Presets = """
        "roomConfigurations": [{"name": "ControlRoom", "roomClass": "ControlRoom", "roomType": "Security"},
                               {"name": "Office", "roomClass": "Office", "roomType": "Office"}],
        "interactables": ["ResidentRoster"],
        "subObjectClasses": [{"name": "DeskTop", "interactables": ["Blueprints", "Mug"]},
                             {"name": "ShelfSpace", "interactables": ["Blueprints"]},
                             {"name": "FilingDrawer", "interactables": ["ResidentRoster", "CompanyRoster"]},
                             {"name": "ConsoleSlot", "interactables": ["MicroCruncher", "Blueprints", "CompanyRoster", "ResidentRoster"]}],
        "furniture": [
          {"name": "CheapDesk", "classes": ["Desk"], "subObjects": [{"parent": "DeskTop", "preset": "DeskTop"}]},
          {"name": "OfficeDesk", "classes": ["Desk"], "integratedInteractables": ["MicroCruncher"],
           "subObjects": [{"parent": "DeskTop", "preset": "DeskTop"}]},
          {"name": "Shelf", "classes": ["Shelf"], "subObjects": [{"parent": "Shelf1", "preset": "ShelfSpace"}]},
          {"name": "WallClock", "classes": ["Clock"]},
          {"name": "FilingCabinet", "classes": ["FilingCabinetTall"],
           "subObjects": [{"parent": "TopDrawer", "preset": "FilingDrawer"}, {"parent": "MiddleDrawer", "preset": "FilingDrawer"},
                          {"parent": "BottomDrawer", "preset": "FilingDrawer"}]},
          {"name": "ShortFilingCabinet", "classes": ["FilingCabinetShort"],
           "subObjects": [{"parent": "TopDrawer", "preset": "FilingDrawer"}, {"parent": "BottomDrawer", "preset": "FilingDrawer"}]},
          {"name": "Console", "classes": ["Console"],
           "subObjects": [{"parent": "Left", "preset": "ConsoleSlot"}, {"parent": "Right", "preset": "ConsoleSlot"}]},
          {"name": "Sofa", "classes": ["Sofa"]},
          {"name": "OfficeChair", "classes": ["Chair"]}]
        """;

    internal const string Clusters = """
        {"name": "DeskAgainstWall", "skipIfNoAddressInhabitants": true, "allowedRoomFilters": [{"roomClasses": ["ControlRoom", "Office"]}],
         "clusterElements": [{"furnitureClass": "Desk"}]},
        {"name": "Shelf", "allowedRoomFilters": [{"roomClasses": ["ControlRoom"]}], "clusterElements": [{"furnitureClass": "Shelf"}]},
        {"name": "WallClock", "allowedRoomFilters": [{"roomClasses": ["ControlRoom"]}], "clusterElements": [{"furnitureClass": "Clock"}]},
        {"name": "FilingCabinetTall", "clusterElements": [{"furnitureClass": "FilingCabinetTall"}]},
        {"name": "FilingCabinetShort", "clusterElements": [{"furnitureClass": "FilingCabinetShort"}]}
        """;

    /// <summary>A city file of the shared presets, the clusters given and the body (buildings, citizens, ...).</summary>
    internal static string City(string body, string clusters = Clusters) =>
        "{" + Presets + ", \"clusters\": [" + clusters + "], " + body + "}";

    /// <summary>A control room of the size given, with the furniture JSON given, at address id, in building id.</summary>
    internal static string ControlRoomBuilding(int id, string furniture = "", string size = "[3, 3]") => $$"""
        {"buildingID": {{id}}, "name": "Building {{id}}", "addresses": [{"id": {{id}}, "rooms": [
          {"roomID": {{id}}, "name": "Room {{id}}", "preset": "ControlRoom", "size": {{size}}, "furniture": [{{furniture}}]}]}]}
        """;

    /// <summary>Starts the example on the city, with the config file's text if one is given.</summary>
    internal static string Run(string city, string? config = null) =>
        Capture(() =>
        {
            var path = NewGameFolder(config);
            File.WriteAllText(Path.Combine(path, "city.json"), city);
            Example.Program.Main(["city.json"]);
        });

    /// <summary>A fresh game folder as the working directory, with no patches applied.</summary>
    internal static string NewGameFolder(string? config = null)
    {
        var path = Directory.CreateTempSubdirectory("controlroomfix").FullName;
        Directory.SetCurrentDirectory(path);
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
            File.WriteAllText(ConfigFile, config);
        }

        new Harmony("tests").UnpatchAll();
        return path;
    }

    internal static string Capture(Action action)
    {
        var original = Console.Out;
        var log = new StringWriter(new StringBuilder());
        Console.SetOut(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(original);
        }
        return log.ToString();
    }

    internal static NewRoom Room(int id) => CityData.Instance.roomDictionary[id];

    internal static string[] FurnitureNames(int roomID) =>
        Room(roomID).individualFurniture.Select(piece => piece.furniture.name).OrderBy(name => name).ToArray();
}
