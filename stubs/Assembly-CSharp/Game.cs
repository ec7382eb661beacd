// Stand-in for the game's own classes, which can't be had here: plain bodies that hold the state the
// plug-in reads and writes. The methods it patches do no game logic beyond what the README names;
// they are not inlined, so a host that calls them in the method that loads the plug-in still reaches
// the patches.
using System.Runtime.CompilerServices;
using Il2CppSystem.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MapController : Component
{
    public static MapController Instance;
    public Dictionary<int, MapLayer> mapLayers = new Dictionary<int, MapLayer>();
    public RectTransform playerCharacterRect;
    public ZoomContent zoomController;
    public List<MapAddressButtonController> mapUpdateList = new List<MapAddressButtonController>();
    /// <summary>The floor the map shows.</summary>
    public int shownFloor;

    public class MapLayer
    {
        public RectTransform baseContainer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenMap() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseMap() { }

    /// <summary>A marker for a person or object that is tracked, sized by size.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public RectTransform AddNewTrackedObject(NewNode node, Vector2 size)
    {
        RectTransform marker = new GameObject("Tracked").AddComponent<RectTransform>();
        marker.gameObject.AddComponent<CanvasRenderer>();
        marker.sizeDelta = size;
        return marker;
    }

    /// <summary>Moves the marker to the node, faded while the node is on another floor than the one
    /// the map shows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTrackedObject(RectTransform mapObj, NewNode node)
    {
        mapObj.anchoredPosition = NodeCoordToMap(node.nodeCoord);
        ((CanvasRenderer)mapObj.GetComponent("CanvasRenderer")).SetAlpha(node.nodeCoord.z == shownFloor ? 1f : 0.3f);
    }

    // A floor tile is 20 map units and 2 units in the world, where y is up.
    public Vector2 NodeCoordToMap(Vector3 nodeCoord) => new Vector2(nodeCoord.x * 20f, nodeCoord.y * 20f);
    public Vector2 RealPosToMap(Vector3 pos) => new Vector2(pos.x * 10f, pos.z * 10f);
}

public class ZoomContent
{
    /// <summary>x is the minimum zoom (furthest out), y the maximum.</summary>
    public Vector2 zoomLimit;
}

public class MapAddressButtonController : Component
{
    public NewGameLocation gameLocation;
    public Image typeIcon, generatedImage;
    public Texture2D tex;
    public bool rebuildImage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateIcon() { }

    /// <summary>Draws the building's picture and shows it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateMapImage()
    {
        tex = new Texture2D(64, 64);
        generatedImage.sprite = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        generatedImage.enabled = true;
        generatedImage.gameObject.SetActive(true);
        rebuildImage = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnloadMapImage()
    {
        tex = null;
        generatedImage.sprite = null;
    }
}

public class Game : Component
{
    public static Game Instance;
    public int maxDrawnMapIcons;
}

public class CityData : Component
{
    public static CityData Instance;
    public List<NewRoom> roomDirectory = new List<NewRoom>();
    public List<Citizen> citizenDirectory = new List<Citizen>();
}

public class Citizen : Component
{
    public bool isDead, removedFromWorld;
    public int humanID;
    public Death death;
    public NewNode currentNode;
    public NewGameLocation currentGameLocation;
    public string GetCitizenName() => gameObject.name;
}

public class Death
{
    public bool reported;
    public NewGameLocation location;
    public NewGameLocation GetDeathLocation() => location;
}

public class NewNode
{
    public Vector3Int nodeCoord;
    public NewBuilding building;
}

public class NewBuilding
{
    public Dictionary<int, NewFloor> floors = new Dictionary<int, NewFloor>();
}

public class NewFloor
{
    public int floor;
}

public class NewGameLocation : Object
{
    public NewAddress thisAsAddress;
}

public class NewAddress : NewGameLocation
{
    public AddressPreset addressPreset;
    public NewFloor floor;
    public NewBuilding building;
    public List<NewRoom> rooms = new List<NewRoom>();
    public List<NewNode> nodes = new List<NewNode>();
    public NewAddress() => thisAsAddress = this;
}

public class NewRoom
{
    public List<FurnitureLocation> individualFurniture = new List<FurnitureLocation>();
}

public class AddressPreset : Object
{
    public Sprite evidenceIconLarge;
}

public class FurniturePreset : Object
{
    public Texture2D map;
}

public class FurnitureClass : Object { }

public class FurnitureLocation
{
    public FurniturePreset furniture;
    public NewNode anchorNode;
    public List<FurnitureClass> furnitureClasses = new List<FurnitureClass>();
}
