// Stand-in for the game's controllers (singletons). Each Instance is null until the game's part
// creates it (CityFile.Load; CityData at GenerateNewCity). The four methods the plug-in patches
// are never inlined, so its patches run; the loading stages build the city from the city file.
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppSystem.Collections.Generic;

public class CityConstructor
{
    public static CityConstructor Instance { get; internal set; }

    public bool isLoaded;
    public bool loadingOperationActive;
    public bool preSimActive;

    /// <summary>Builds the city's buildings, addresses and rooms; a loading operation is then active.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewCity()
    {
        loadingOperationActive = true;
        CityFile.BuildCity();
    }
}

public class InteriorCreator
{
    public static InteriorCreator Instance { get; internal set; }

    /// <summary>Places the rooms' furniture and interactables.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartLoading() => CityFile.PlaceInteriors();
}

public class CitizenCreator
{
    public static CitizenCreator Instance { get; internal set; }

    /// <summary>Hands out companies to addresses and creates the citizens.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartLoading() => CityFile.CreateCitizens();
}

public class MurderController
{
    public static MurderController Instance { get; internal set; }

    public Human currentMurderer;
    public Human currentVictim;
    public List<Human> previousMurderers = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStartGame() => SessionData.Instance.startedGame = true;
}

public class SessionData
{
    public static SessionData Instance { get; internal set; }

    public bool startedGame;
}

public class CityData
{
    public static CityData Instance { get; internal set; }

    public Dictionary<int, NewRoom> roomDictionary = new();
    public List<NewAddress> addressDirectory = new();
    public List<Citizen> citizenDirectory = new();
}

public class Toolbox
{
    public static Toolbox Instance { get; internal set; }

    public List<FurnitureCluster> allFurnitureClusters = new();
    public List<FurniturePreset> allFurniture = new();
    public Dictionary<SubObjectClassPreset, List<InteractablePreset>> subObjectsDictionary = new();
    public Dictionary<string, InteractablePreset> objectPresetDictionary = new();
}

public class GameplayController
{
    public static GameplayController Instance { get; internal set; }

    public Dictionary<string, Evidence> evidenceDictionary = new();
}

public class GenerationController
{
    public static GenerationController Instance { get; internal set; }

    /// <summary>
    /// One piece for each cluster element whose furniture class a Toolbox preset has (the first
    /// such preset), on the first tile of the room that no furniture covers. With no such tile
    /// the result is null, unless limits are ignored: then the room's first tile is taken.
    /// </summary>
    public FurnitureClusterLocation GetBestFurnitureClusterLocation(NewRoom room, FurnitureCluster cluster, bool unused, bool ignoreLimits)
    {
        NewNode tile = null;
        NewNode first = null;
        foreach (var node in room.nodes)
        {
            first ??= node;
            if (!room.individualFurniture.Any(piece => piece.coversNodes.Contains(node)))
            {
                tile = node;
                break;
            }
        }

        tile ??= ignoreLimits ? first : null;
        if (tile == null)
            return null;

        var location = new FurnitureClusterLocation { cluster = cluster };
        foreach (var element in cluster.clusterElements)
        {
            var preset = Toolbox.Instance.allFurniture.FirstOrDefault(f => f.classes.Contains(element.furnitureClass));
            if (preset == null)
                continue;

            var piece = new FurnitureLocation { furniture = preset, anchorNode = tile };
            piece.coversNodes.Add(tile);
            location.clusterList.Add(piece);
        }
        return location;
    }
}

public class InteractableCreator
{
    public static InteractableCreator Instance { get; internal set; }

    /// <summary>A new interactable of the preset, in the slot of the furniture.</summary>
    public Interactable CreateFurnitureSpawnedInteractable(
        InteractablePreset preset, FurnitureLocation furniture, FurniturePreset.SubObject subObject,
        object unused1, object unused2, object unused3, object unused4, object unused5, object unused6, string unused7)
    {
        var interactable = new Interactable { preset = preset, furnitureParent = furniture, subObject = subObject };
        furniture.spawnedInteractables.Add(interactable);
        return interactable;
    }
}

public class EvidenceCreator
{
    public static EvidenceCreator Instance { get; internal set; }

    /// <summary>
    /// A new evidence of the preset, kept under its id; the resident roster is the one multi-page
    /// preset.
    /// </summary>
    public Evidence CreateEvidence(
        string presetName, string evidenceID, Human controller, Human belongsTo, Human writer,
        object unused1, Evidence parent, bool unused2, object unused3)
    {
        Evidence evidence = presetName == "ResidentRoster" ? new EvidenceMultiPage() : new Evidence();
        evidence.controller = controller;
        evidence.belongsTo = belongsTo;
        evidence.writer = writer;
        evidence.parent = parent;
        GameplayController.Instance.evidenceDictionary[evidenceID] = evidence;
        return evidence;
    }
}
