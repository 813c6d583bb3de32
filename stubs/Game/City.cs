// Stand-in for the game's city objects: buildings, addresses, rooms and their tiles, placed
// furniture, interactables, citizens, companies and evidence, with the members the plug-in uses.
// Their methods do the plain bookkeeping the game does; nothing is rendered.
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class NewBuilding : UnityEngine.Object
{
    public int buildingID;
    public BuildingPreset preset;
    public Evidence evidenceEntry;
    public EvidenceMultiPage residentRoster;
}

public class NewFloor : Il2CppObjectBase
{
    public int floor;
}

public class NewGameLocation : UnityEngine.Object
{
}

public class NewAddress : NewGameLocation
{
    public int id;
    public NewBuilding building;
    public NewFloor floor;
    public AddressPreset addressPreset;
    public Company company;
    public List<Human> inhabitants = new();
}

public class NewWall : Il2CppObjectBase
{
}

public class NewDoor : Il2CppObjectBase
{
}

public class NodeAccess : Il2CppObjectBase
{
    public NewDoor door;
}

/// <summary>A tile: its walls by side, and its doors to the tiles beyond them.</summary>
public class NewNode : Il2CppObjectBase
{
    public Vector3 nodeCoord;
    public Vector3 position;
    public bool isObstacle;
    public bool noAccess;
    public Dictionary<Vector2, NewWall> wallDict = new();
    public Dictionary<NewNode, NodeAccess> accessToOtherNodes = new();
}

public class NewRoom : UnityEngine.Object
{
    public int roomID;
    public RoomConfiguration preset;
    public NewGameLocation gameLocation;
    public NewBuilding building;
    public HashSet<NewNode> nodes = new();
    public List<FurnitureLocation> individualFurniture = new();
    public List<Interactable> worldObjects = new();

    /// <summary>Each piece of the cluster joins the room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddFurniture(FurnitureClusterLocation location, bool unused1, bool unused2, bool unused3, bool ignoreLimitations)
    {
        foreach (var piece in location.clusterList)
        {
            piece.cluster = location;
            piece.room = this;
            individualFurniture.Add(piece);
        }
    }

    /// <summary>One piece from the plan, in a cluster of its own; its interactables are not created.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public FurnitureLocation AddFurnitureCustom(PlayerApartmentController.FurniturePlacement plan)
    {
        var location = new FurnitureClusterLocation();
        var piece = new FurnitureLocation
        {
            furniture = plan.preset,
            anchorNode = plan.anchorNode,
            coversNodes = plan.coversNodes,
            angle = plan.angle
        };
        location.clusterList.Add(piece);
        AddFurniture(location, false, false, false, true);
        return piece;
    }
}

public class FurnitureClusterLocation : Il2CppObjectBase
{
    public enum RemoveInteractablesOption
    {
        All,
        KeepAndIntegrate
    }

    public FurnitureCluster cluster;
    public List<FurnitureLocation> clusterList = new();

    /// <summary>The piece leaves its cluster and room; with All its interactables are deleted too.</summary>
    public void DeleteFurniture(int furnitureID, bool unused, RemoveInteractablesOption option)
    {
        var piece = clusterList.FirstOrDefault(p => p.id == furnitureID);
        if (piece == null)
            return;

        clusterList.Remove(piece);
        piece.room?.individualFurniture.Remove(piece);
        if (option == RemoveInteractablesOption.All)
        {
            foreach (var interactable in piece.integratedInteractables.Concat(piece.spawnedInteractables).ToArray())
                interactable.Delete();
        }
    }
}

public class FurnitureLocation : Il2CppObjectBase
{
    private static int lastID;
    internal NewRoom room;
    internal NewAddress owner;

    public int id = ++lastID;
    public FurniturePreset furniture;
    public FurnitureClusterLocation cluster;
    public NewNode anchorNode;
    public List<NewNode> coversNodes = new();
    public int angle;
    public bool userPlaced;
    public bool createdInteractables;
    public List<Interactable> integratedInteractables = new();
    public List<Interactable> spawnedInteractables = new();

    public void AssignOwner(NewAddress newOwner, bool unused) => owner = newOwner;

    /// <summary>One interactable for each integrated interactable the preset defines, once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateInteractables()
    {
        if (createdInteractables)
            return;

        createdInteractables = true;
        foreach (var definition in furniture.integratedInteractables)
            integratedInteractables.Add(new Interactable { preset = definition.preset, furnitureParent = this });
    }

    public void UpdateIntegratedObjectOwnership()
    {
        foreach (var interactable in integratedInteractables)
            interactable.owner = owner;
    }

    /// <summary>The game builds the piece's scene object here; nothing is rendered in the stand-in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnObject(bool unused)
    {
    }
}

public class PlayerApartmentController
{
    public class FurniturePlacement
    {
        public FurniturePreset preset;
        public NewNode anchorNode;
        public List<NewNode> coversNodes;
        public int angle;
        public Vector3 offset;
    }
}

public class Interactable : Il2CppObjectBase
{
    private static int lastID;
    internal NewRoom worldRoom;
    internal NewAddress owner;
    internal Vector3 worldPosition;

    public int id = ++lastID;
    public InteractablePreset preset;
    public FurnitureLocation furnitureParent;
    public FurniturePreset.SubObject subObject;
    public Evidence evidence;

    public void Delete() => Detach();

    public void ConvertToFurnitureSpawnedObject(FurnitureLocation newParent, FurniturePreset.SubObject slot, bool unused1, bool unused2)
    {
        Detach();
        furnitureParent = newParent;
        subObject = slot;
        newParent.spawnedInteractables.Add(this);
    }

    public void ConvertToWorldObject(bool unused)
    {
        var room = furnitureParent?.room ?? worldRoom;
        Detach();
        worldRoom = room;
        room?.worldObjects.Add(this);
    }

    public void MoveInteractable(Vector3 position, Vector3 eulerAngles, bool unused) => worldPosition = position;

    /// <summary>Takes the interactable out of its furniture or room.</summary>
    private void Detach()
    {
        furnitureParent?.integratedInteractables.Remove(this);
        furnitureParent?.spawnedInteractables.Remove(this);
        worldRoom?.worldObjects.Remove(this);
        furnitureParent = null;
        subObject = null;
        worldRoom = null;
    }
}

public class Human : UnityEngine.Object
{
    public int humanID;
    public NewAddress home;
    public Evidence evidenceEntry;

    public string GetCitizenName() => name;
}

public class Citizen : Human
{
    public bool isDead;
    public bool removedFromWorld;
    public Occupation job;

    /// <summary>The citizen leaves the old post, if any, and takes the new one.</summary>
    public void SetJob(Occupation post)
    {
        if (job != null && job.employee == this)
            job.employee = null;
        job = post;
        post.employee = this;
    }
}

public class Company : Il2CppObjectBase
{
    public int companyID;
    public string name;
    public CompanyPreset preset;
    public List<Occupation> companyRoster = new();

    public int GetNumberOfFilledJobs() => companyRoster.Count(post => post.employee != null);
}

public class Occupation : Il2CppObjectBase
{
    public string name;
    public OccupationPreset preset;
    public Company employer;
    public Human employee;
}

public class Evidence : Il2CppObjectBase
{
    public enum Discovery
    {
        Property
    }

    public Human controller;
    public Human belongsTo;
    public Human writer;
    public Evidence parent;
}

public class EvidenceMultiPage : Evidence
{
    public class MultiPageContent
    {
        public int page;
        public string content;
        public System.Collections.Generic.List<(Evidence evidence, Discovery discovery)> discoveries = new();
        public System.Collections.Generic.List<Evidence> evidence = new();
    }

    public List<MultiPageContent> pageContent = new();
    public bool forceSave;

    /// <summary>Appends a page with the text and returns its number, counted from 1.</summary>
    public int AddStringContentToNewPage(string content, string separator, int unused)
    {
        var page = new MultiPageContent { page = pageContent.Count + 1, content = content };
        pageContent.Add(page);
        return page.page;
    }

    public void AddEvidenceDiscoveryToPage(int page, Evidence evidence, Discovery discovery) =>
        pageContent.First(p => p.page == page).discoveries.Add((evidence, discovery));

    public void AddEvidenceToPage(int page, Evidence evidence) =>
        pageContent.First(p => p.page == page).evidence.Add(evidence);
}
