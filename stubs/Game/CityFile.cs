// Stand-in for the game's own city generation and save loading: the whole city, presets included,
// comes from a JSON city file (its format is in README.md). Load makes the game's controllers and
// presets; the three loading stages then build the city as the game's CityConstructor,
// InteriorCreator and CitizenCreator would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;

public static class CityFile
{
    private static readonly Vector2[] Sides = { new(0, 1), new(1, 0), new(0, -1), new(-1, 0) };
    private static readonly Dictionary<(Type, string), SoCustomComparison> presets = new();
    private static JsonElement city;

    /// <summary>The game starts on a city file: its presets are loaded and its controllers made.</summary>
    public static void Load(string path)
    {
        city = JsonDocument.Parse(File.ReadAllText(path)).RootElement.Clone();
        UnityEngine.Object.UnloadAll();
        presets.Clear();
        CityData.Instance = null;
        CityConstructor.Instance = new CityConstructor();
        InteriorCreator.Instance = new InteriorCreator();
        CitizenCreator.Instance = new CitizenCreator();
        MurderController.Instance = new MurderController();
        SessionData.Instance = new SessionData();
        GameplayController.Instance = new GameplayController();
        GenerationController.Instance = new GenerationController();
        InteractableCreator.Instance = new InteractableCreator();
        EvidenceCreator.Instance = new EvidenceCreator();
        var toolbox = Toolbox.Instance = new Toolbox();

        foreach (var e in Items(city, "buildingPresets"))
            SetFields(Preset<BuildingPreset>(Text(e, "name")), e);
        foreach (var e in Items(city, "companyPresets"))
            SetFields(Preset<CompanyPreset>(Text(e, "name")), e);
        foreach (var e in Items(city, "addressPresets"))
            Preset<AddressPreset>(Text(e, "name")).company = Preset<CompanyPreset>(Text(e, "company"));
        foreach (var e in Items(city, "roomConfigurations"))
        {
            var configuration = Preset<RoomConfiguration>(Text(e, "name"));
            configuration.roomClass = Preset<RoomClassPreset>(Text(e, "roomClass"));
            configuration.roomType = Preset<RoomTypePreset>(Text(e, "roomType"));
        }
        foreach (var e in Items(city, "interactables"))
            Preset<InteractablePreset>(e.GetString());
        foreach (var e in Items(city, "subObjectClasses"))
            toolbox.subObjectsDictionary[Preset<SubObjectClassPreset>(Text(e, "name"))] = Presets<InteractablePreset>(e, "interactables");
        foreach (var e in Items(city, "furniture"))
        {
            var furniture = Preset<FurniturePreset>(Text(e, "name"));
            furniture.classes = Presets<FurnitureClass>(e, "classes");
            foreach (var name in Items(e, "integratedInteractables"))
                furniture.integratedInteractables.Add(new FurniturePreset.IntegratedInteractable { preset = Preset<InteractablePreset>(name.GetString()) });
            foreach (var slot in Items(e, "subObjects"))
                furniture.subObjects.Add(new FurniturePreset.SubObject { parent = Text(slot, "parent"), preset = Preset<SubObjectClassPreset>(Text(slot, "preset")) });
            toolbox.allFurniture.Add(furniture);
        }
        foreach (var e in Items(city, "clusters"))
        {
            var cluster = Preset<FurnitureCluster>(Text(e, "name"));
            SetFields(cluster, e);
            foreach (var filter in Items(e, "allowedRoomFilters"))
                cluster.allowedRoomFilters.Add(new RoomTypeFilter { roomClasses = Presets<RoomClassPreset>(filter, "roomClasses") });
            if (e.TryGetProperty("dontSkipNoInhabitantsIfIn", out _))
                cluster.dontSkipNoInhabitantsIfIn = Presets<RoomClassPreset>(e, "dontSkipNoInhabitantsIfIn");
            foreach (var element in Items(e, "clusterElements"))
            {
                var rule = new FurnitureClusterRule { furnitureClass = Preset<FurnitureClass>(Text(element, "furnitureClass")) };
                SetFields(rule, element);
                foreach (var placement in Items(element, "placements"))
                    rule.placements.Add(Vector(placement));
                cluster.clusterElements.Add(rule);
            }
            toolbox.allFurnitureClusters.Add(cluster);
        }
    }

    /// <summary>Buildings, their addresses and the addresses' rooms, with their tiles.</summary>
    internal static void BuildCity()
    {
        var data = CityData.Instance = new CityData();
        foreach (var b in Items(city, "buildings"))
        {
            var building = new NewBuilding { preset = Preset<BuildingPreset>(Text(b, "preset")) };
            SetFields(building, b);
            building.evidenceEntry = EvidenceCreator.Instance.CreateEvidence(
                "Building", "Building" + building.buildingID, null, null, null, null, null, false, null);
            building.residentRoster = EvidenceCreator.Instance.CreateEvidence(
                "ResidentRoster", "ResidentRoster" + building.buildingID, null, null, null, null, building.evidenceEntry, false, null)
                .TryCast<EvidenceMultiPage>();
            foreach (var a in Items(b, "addresses"))
            {
                var address = new NewAddress
                {
                    building = building,
                    floor = new NewFloor { floor = Number(a, "floor") },
                    addressPreset = Preset<AddressPreset>(Text(a, "addressPreset"))
                };
                SetFields(address, a);
                data.addressDirectory.Add(address);
                foreach (var r in Items(a, "rooms"))
                {
                    var room = new NewRoom { preset = Preset<RoomConfiguration>(Text(r, "preset")), gameLocation = address, building = building };
                    SetFields(room, r);
                    AddTiles(room, r, address.floor.floor);
                    data.roomDictionary[room.roomID] = room;
                }
            }
        }
    }

    /// <summary>
    /// A room of "size" [width, depth] tiles, with a wall on each side that leads out of the room,
    /// unless a door stands there; "obstacles" lists blocked tiles.
    /// </summary>
    private static void AddTiles(NewRoom room, JsonElement r, int floor)
    {
        var size = r.TryGetProperty("size", out var s) ? Vector(s) : new Vector2(1, 1);
        var doors = Items(r, "doors").Select(d => (Vector(d.GetProperty("at")), Vector(d.GetProperty("side")))).ToList();
        var obstacles = Items(r, "obstacles").Select(Vector).ToList();
        for (var x = 0; x < size.x; x++)
        {
            for (var y = 0; y < size.y; y++)
            {
                var at = new Vector2(x, y);
                var node = new NewNode { nodeCoord = new Vector3(x, y, floor), position = new Vector3(x, floor, y), isObstacle = obstacles.Contains(at) };
                foreach (var side in Sides)
                {
                    var beyond = new Vector2(x + side.x, y + side.y);
                    if (beyond.x >= 0 && beyond.y >= 0 && beyond.x < size.x && beyond.y < size.y)
                        continue;
                    if (doors.Contains((at, side)))
                        node.accessToOtherNodes[new NewNode { nodeCoord = new Vector3(beyond.x, beyond.y, floor) }] = new NodeAccess { door = new NewDoor() };
                    else
                        node.wallDict[side] = new NewWall();
                }
                room.nodes.Add(node);
            }
        }
    }

    /// <summary>
    /// Each room's furniture, each piece in a cluster of its own, with its interactables: those the
    /// file lists ("integratedInteractables": [] for a piece whose interactables were never made),
    /// else those its preset defines; and the spawned ones in their slots.
    /// </summary>
    internal static void PlaceInteriors()
    {
        foreach (var r in Items(city, "buildings").SelectMany(b => Items(b, "addresses")).SelectMany(a => Items(a, "rooms")))
        {
            var room = CityData.Instance.roomDictionary[Number(r, "roomID")];
            foreach (var f in Items(r, "furniture"))
            {
                var location = new FurnitureClusterLocation { cluster = Preset<FurnitureCluster>(Text(f, "cluster")) };
                var piece = new FurnitureLocation { furniture = Preset<FurniturePreset>(Text(f, "furniture")) };
                SetFields(piece, f);
                foreach (var tile in Items(f, "tiles"))
                    piece.coversNodes.Add(Tile(room, Vector(tile)));
                piece.anchorNode = piece.coversNodes.FirstOrDefault();
                location.clusterList.Add(piece);
                room.AddFurniture(location, false, false, false, false);

                if (f.TryGetProperty("integratedInteractables", out var integrated))
                {
                    foreach (var name in integrated.EnumerateArray())
                        piece.integratedInteractables.Add(new Interactable { preset = Preset<InteractablePreset>(name.GetString()), furnitureParent = piece });
                    piece.createdInteractables = piece.integratedInteractables.Count > 0;
                }
                else
                {
                    piece.CreateInteractables();
                }
                foreach (var spawned in Items(f, "spawnedInteractables"))
                {
                    InteractableCreator.Instance.CreateFurnitureSpawnedInteractable(
                        Preset<InteractablePreset>(Text(spawned, "preset")), piece, piece.furniture.subObjects[Number(spawned, "slot")],
                        null, null, null, null, null, null, "");
                }
            }
            foreach (var name in Items(r, "worldObjects"))
                room.worldObjects.Add(new Interactable { preset = Preset<InteractablePreset>(name.GetString()), worldRoom = room });
        }
    }

    /// <summary>
    /// Companies go to their addresses, with a post for each name in "posts"; then the citizens,
    /// their homes and jobs ("job": {"company": id, "post": name}, or only a post for one without
    /// an employer), and the murderer, the victim and the previous murderers.
    /// </summary>
    internal static void CreateCitizens()
    {
        var data = CityData.Instance;
        var companies = new Dictionary<int, Company>();
        foreach (var a in Items(city, "buildings").SelectMany(b => Items(b, "addresses")))
        {
            if (!a.TryGetProperty("company", out var c))
                continue;

            var company = new Company { preset = Preset<CompanyPreset>(Text(c, "preset")) };
            SetFields(company, c);
            foreach (var post in Items(c, "posts"))
                company.companyRoster.Add(new Occupation { name = post.GetString(), preset = Preset<OccupationPreset>(post.GetString()), employer = company });
            data.addressDirectory.First(address => address.id == Number(a, "id")).company = company;
            companies[company.companyID] = company;
        }

        foreach (var e in Items(city, "citizens"))
        {
            var citizen = new Citizen();
            SetFields(citizen, e);
            citizen.evidenceEntry = EvidenceCreator.Instance.CreateEvidence(
                "Citizen", "Citizen" + citizen.humanID, citizen, citizen, citizen, null, null, false, null);
            citizen.home = data.addressDirectory.FirstOrDefault(address => e.TryGetProperty("home", out var home) && address.id == home.GetInt32());
            citizen.home?.inhabitants.Add(citizen);
            data.citizenDirectory.Add(citizen);
            if (!e.TryGetProperty("job", out var job))
                continue;

            var postName = Text(job, "post");
            if (job.TryGetProperty("company", out var companyID))
                citizen.SetJob(companies[companyID.GetInt32()].companyRoster.First(post => post.employee == null && post.name == postName));
            else
                citizen.job = new Occupation { name = postName, preset = Preset<OccupationPreset>(postName) };
        }

        var murders = MurderController.Instance;
        murders.currentMurderer = Citizen(Number(city, "currentMurderer", -1));
        murders.currentVictim = Citizen(Number(city, "currentVictim", -1));
        foreach (var id in Items(city, "previousMurderers"))
            murders.previousMurderers.Add(Citizen(id.GetInt32()));
    }

    private static Citizen Citizen(int humanID) => CityData.Instance.citizenDirectory.FirstOrDefault(c => c.humanID == humanID);

    private static NewNode Tile(NewRoom room, Vector2 at) =>
        room.nodes.FirstOrDefault(node => node.nodeCoord.x == at.x && node.nodeCoord.y == at.y)
        ?? throw new InvalidDataException($"Room {room.roomID} has no tile at {at}.");

    /// <summary>The preset of that type and name, made when first named; null for no name.</summary>
    private static T Preset<T>(string name) where T : SoCustomComparison, new()
    {
        if (name == null)
            return null;
        if (presets.TryGetValue((typeof(T), name), out var known))
            return (T)known;

        var preset = new T { name = name };
        presets[(typeof(T), name)] = preset;
        if (preset is InteractablePreset interactable)
            Toolbox.Instance.objectPresetDictionary[name] = interactable;
        return preset;
    }

    private static Il2CppSystem.Collections.Generic.List<T> Presets<T>(JsonElement e, string property) where T : SoCustomComparison, new()
    {
        var list = new Il2CppSystem.Collections.Generic.List<T>();
        foreach (var name in Items(e, property))
            list.Add(Preset<T>(name.GetString()));
        return list;
    }

    /// <summary>Sets each field (or the name) that the JSON object names, when it holds a number, flag, text or vector.</summary>
    private static void SetFields(object target, JsonElement e)
    {
        foreach (var property in e.EnumerateObject())
        {
            var field = target.GetType().GetField(property.Name);
            var type = field?.FieldType ?? (property.Name == "name" ? typeof(string) : null);
            object value =
                type == typeof(bool) ? property.Value.GetBoolean()
                : type == typeof(int) ? property.Value.GetInt32()
                : type == typeof(float) ? property.Value.GetSingle()
                : type == typeof(string) ? property.Value.GetString()
                : type == typeof(Vector2) ? Vector(property.Value)
                : null;
            if (value == null)
                continue;
            if (field != null)
                field.SetValue(target, value);
            else
                ((UnityEngine.Object)target).name = (string)value;
        }
    }

    private static IEnumerable<JsonElement> Items(JsonElement e, string property) =>
        e.TryGetProperty(property, out var items) ? items.EnumerateArray() : Enumerable.Empty<JsonElement>();

    private static string Text(JsonElement e, string property) =>
        e.TryGetProperty(property, out var value) ? value.GetString() : null;

    private static int Number(JsonElement e, string property, int fallback = 0) =>
        e.TryGetProperty(property, out var value) ? value.GetInt32() : fallback;

    private static Vector2 Vector(JsonElement e) => new(e[0].GetSingle(), e[1].GetSingle());
}
