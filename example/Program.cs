// The start: this program does the loader's part and the game's part around the plug-in, with the
// stand-ins of stubs/, and prints what a user would see on the map.
using System;
using SoDMapImprovements;
using UnityEngine;
using UnityEngine.UI;

// As the loader: the settings are read from BepInEx/config/alnotra.sod.mapimprovements.cfg in the
// working folder, and written there on the first start.
new Plugin().Load();

// As the game.
var city = new City();
foreach (var b in new[] { city.Diner, city.ControlRoom }) { b.Setup(); b.UpdateIcon(); }
Console.WriteLine($"place icon scale: {city.Diner.typeIcon.rectTransform.localScale.x}");
city.Map.OpenMap();
Console.WriteLine($"player marker scale: {city.Map.playerCharacterRect.localScale.x}");
Console.WriteLine($"zoom limit: {city.Map.zoomController.zoomLimit}");

city.Diner.GenerateMapImage();
city.ControlRoom.GenerateMapImage();
// The game asks three times a frame to unload a building out of view; then a burst of twelve, the
// default threshold, for the diner alone.
for (Time.frameCount = 1; Time.frameCount <= 3; Time.frameCount++)
    for (int i = 0; i < 3; i++) { city.Diner.UnloadMapImage(); city.ControlRoom.UnloadMapImage(); }
for (int i = 0; i < 12; i++) city.Diner.UnloadMapImage();
Console.WriteLine($"after the unload requests: diner picture {(city.Diner.tex != null ? "kept" : "unloaded")}, "
    + $"control room picture {(city.ControlRoom.tex != null ? "kept" : "unloaded")}");
// The game hides the kept control room while it is out of view.
city.ControlRoom.generatedImage.enabled = false;
city.Diner.GenerateMapImage();
city.ControlRoom.GenerateMapImage();
city.Map.OpenMap();

// A person tracked on the top floor while the map shows the ground floor.
NewNode top = city.Node(4, 4, 2);
RectTransform marker = city.Map.AddNewTrackedObject(top, new Vector2(16f, 16f));
city.Map.UpdateTrackedObject(marker, top);
Console.WriteLine($"tracked marker size: {marker.sizeDelta}, alpha on another floor: "
    + $"{((CanvasRenderer)marker.GetComponent("CanvasRenderer")).GetAlpha()}");
city.Map.CloseMap();

/// <summary>A small city as the game holds it: one building of three floors, each with a map layer;
/// a diner on the ground floor and a control room with a security camera on the first, each with its
/// map button; a vending machine on the top floor; a body that was found, one that was not and one
/// that was taken away; the player marker and the zoom controller.</summary>
public class City
{
    public readonly MapController Map = Make<MapController>("Map");
    public readonly CityData Data = Make<CityData>("City");
    public readonly Game Game = Make<Game>("Game");
    public readonly NewBuilding Building = new NewBuilding();
    public readonly MapAddressButtonController Diner, ControlRoom;
    public readonly FurnitureLocation Camera, Vending;

    public City()
    {
        MapController.Instance = Map;
        CityData.Instance = Data;
        Game.Instance = Game;
        Game.maxDrawnMapIcons = 100;
        Map.playerCharacterRect = Make<RectTransform>("Player");
        Map.zoomController = new ZoomContent { zoomLimit = new Vector2(0.5f, 4f) };
        RectTransform layers = Make<RectTransform>("Layers");
        for (int f = 0; f < 3; f++)
        {
            Building.floors.Add(f, new NewFloor { floor = f });
            RectTransform floor = Make<RectTransform>("Floor " + f);
            floor.SetParent(layers, false);
            Map.mapLayers.Add(f, new MapController.MapLayer { baseContainer = floor });
        }
        Picture("IconDeath");

        NewAddress diner = Address("Diner", "Diner", 0, null);
        Diner = Button(diner);
        NewAddress control = Address("Security Office", "ControlRoom", 1, Picture("Security"));
        control.nodes.Add(Node(2, 4, 1));
        control.nodes.Add(Node(4, 6, 1));
        ControlRoom = Button(control);
        Camera = Furnish(control.rooms[0], "SecurityCamera", Node(4, 6, 1));
        NewAddress hall = Address("Hall", "Hallway", 2, null);
        Vending = Furnish(hall.rooms[0], "VendingMachine", Node(6, 2, 2));

        Dead("Ann Byrne", 1, diner, Node(1, 1, 0), true);
        Dead("Bo Carter", 2, hall, Node(7, 3, 2), false);
        Dead("Cy Dunn", 3, control, Node(5, 5, 1), true).removedFromWorld = true;
    }

    static T Make<T>(string name) where T : Component, new() => new GameObject(name).AddComponent<T>();

    static Sprite Picture(string name)
    {
        Sprite s = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        s.name = name;
        return s;
    }

    public NewNode Node(int x, int y, int floor) => new NewNode { nodeCoord = new Vector3Int(x, y, floor), building = Building };

    public NewAddress Address(string name, string preset, int floor, Sprite picture)
    {
        var a = new NewAddress { name = name, floor = Building.floors[floor], building = Building };
        a.addressPreset = new AddressPreset { name = preset, evidenceIconLarge = picture };
        a.rooms.Add(new NewRoom());
        Data.roomDirectory.Add(a.rooms[0]);
        return a;
    }

    public MapAddressButtonController Button(NewGameLocation location)
    {
        var b = Make<MapAddressButtonController>(location.name);
        b.gameLocation = location;
        b.typeIcon = Make<Image>("Type icon");
        b.typeIcon.sprite = Picture("Icon" + location.name);
        b.generatedImage = Make<Image>("Picture");
        Map.mapUpdateList.Add(b);
        return b;
    }

    public FurnitureLocation Furnish(NewRoom room, string preset, NewNode at)
    {
        var f = new FurnitureLocation { furniture = new FurniturePreset { name = preset, map = new Texture2D(16, 16) }, anchorNode = at };
        room.individualFurniture.Add(f);
        return f;
    }

    public Citizen Dead(string name, int id, NewAddress where, NewNode at, bool reported)
    {
        Citizen c = Make<Citizen>(name);
        c.isDead = true;
        c.humanID = id;
        c.death = new Death { reported = reported, location = where };
        c.currentGameLocation = where;
        c.currentNode = at;
        c.transform.position = new Vector3(at.nodeCoord.x * 2f, at.nodeCoord.z * 3f, at.nodeCoord.y * 2f);
        Data.citizenDirectory.Add(c);
        return c;
    }
}
