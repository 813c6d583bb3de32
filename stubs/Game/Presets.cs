// Stand-in for the game's preset assets (ScriptableObjects), with the fields the plug-in reads and
// writes. Their values come from the city file (see CityFile.cs).
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class SoCustomComparison : UnityEngine.Object
{
    public string GetPresetName() => name;
}

public class BuildingPreset : SoCustomComparison
{
    public Vector2 controlRoomRange;
}

public class RoomClassPreset : SoCustomComparison
{
}

public class RoomTypePreset : SoCustomComparison
{
}

public class RoomConfiguration : SoCustomComparison
{
    public RoomClassPreset roomClass;
    public RoomTypePreset roomType;
}

public class CompanyPreset : SoCustomComparison
{
    public int minimumNumber;
    public int maximumNumber;
}

public class AddressPreset : SoCustomComparison
{
    public CompanyPreset company;
}

public class OccupationPreset : SoCustomComparison
{
}

public class InteractablePreset : SoCustomComparison
{
}

public class SubObjectClassPreset : SoCustomComparison
{
}

public class FurnitureClass : SoCustomComparison
{
}

public class FurniturePreset : SoCustomComparison
{
    public List<FurnitureClass> classes = new();
    public List<IntegratedInteractable> integratedInteractables = new();
    public List<SubObject> subObjects = new();

    public class IntegratedInteractable : Il2CppObjectBase
    {
        public InteractablePreset preset;
    }

    /// <summary>A slot of the furniture that a spawned interactable of the class preset may take.</summary>
    public class SubObject : Il2CppObjectBase
    {
        public SubObjectClassPreset preset;
        public string parent;
    }
}

public class RoomTypeFilter : Il2CppObjectBase
{
    public List<RoomClassPreset> roomClasses = new();
}

public class FurnitureClusterRule : Il2CppObjectBase
{
    public FurnitureClass furnitureClass;
    public bool importantToCluster;
    public float chanceOfPlacementAttempt;
    public List<Vector2> placements = new();
    public int facing;
    public bool onlyValidIfPreviousObjectPlaced;
    public float placementScoreBoost;
}

public class FurnitureCluster : SoCustomComparison
{
    public List<FurnitureClusterRule> clusterElements = new();
    public List<RoomTypeFilter> allowedRoomFilters = new();
    public List<RoomClassPreset> dontSkipNoInhabitantsIfIn;
    public bool disable;
    public bool essentialFurniture;
    public float placementChance;
    public int roomPriority;
    public int minimumRoomSize;
    public bool useMaximumRoomSize;
    public int maximumRoomSize;
    public bool skipIfNoAddressInhabitants;
    public bool onlySkipNoInhabitantsIfResidenceOrCompany;
    public bool limitToFloor;
    public int allowedOnFloor;
    public bool limitToFloorRange;
    public Vector2 allowedOnFloorRange;
    public bool useBuildingResidences;
    public int minimumResidences;
    public int maximumResidences;
}
