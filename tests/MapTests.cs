/*
 * Loads the plug-in once through a static constructor, then drives it by calling the game's own
 * methods on a new City in each test. The plug-in's effect is checked through its settings, the
 * config text, Harmony's patch records and the captured console output. Fresh clears every live
 * Unity object and advances the frame, so per-frame and per-city state starts over. With changes
 * one setting for a single action and always puts it back, because the settings and the log are
 * static and shared by every test.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using SoDMapImprovements;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The plug-in is loaded once, as the loader does, in a folder whose .cfg holds a user's values and
// earlier defaults; each test then plays the game's part on a city of its own.
public class MapTests
{
    /// <summary>
    /// Collects console output for the whole run, so checks on it also see earlier tests' text; the
    /// Single check on the other-mod warning needs that line exactly once across all tests.
    /// </summary>
    static readonly StringWriter log = new StringWriter();

    static MapTests()
    {
        // BasePlugin's config path is relative, so moving into a new temporary folder makes every
        // run start from the file seeded below rather than one left behind by another run.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Directory.CreateDirectory("BepInEx/config");
        // Written before Load so the BasePlugin constructor reads it. PlaceIconScale 3 stays as
        // written, while FurnitureIconScale 2.5 and the FurnitureWithIcons list come back as 2 and
        // the default, as the first test asserts.
        File.WriteAllText("BepInEx/config/alnotra.sod.mapimprovements.cfg",
            "[Icons]\nPlaceIconScale = 3\nFurnitureIconScale = 2.5\nFurnitureWithIcons = Vending\n");
        // Redirected before Load so the stub log's Console.WriteLine, including the load message,
        // lands in log.
        Console.SetOut(log);
        new Plugin().Load();
    }

    static City Fresh()
    {
        // Destroy drops each object from the live list, so Marks and the other
        // FindObjectsOfTypeAll checks see only the new city; the frame advance gives that city a
        // frame of its own.
        foreach (var o in Resources.FindObjectsOfTypeAll<UnityEngine.Object>()) UnityEngine.Object.Destroy(o);
        Time.frameCount++;
        return new City();
    }

    /// <summary>
    /// Each assignment goes through the Value setter, which rewrites the cfg. The finally restores
    /// the old value even when run throws or an assertion inside it fails, so no later test
    /// inherits the change.
    /// </summary>
    static void With<T>(ConfigEntry<T> setting, T value, Action run)
    {
        T was = setting.Value;
        setting.Value = value;
        try { run(); } finally { setting.Value = was; }
    }

    // The markers of that name the plug-in put on a floor's layer.
    static Image[] Marks(City city, string name, int floor)
    {
        Transform holder = FurnitureIconsPatch.HolderFor(city.Map.mapLayers[floor].baseContainer);
        // Matching the direct parent against the floor's holder keeps same-named markers on other
        // floors out of the count.
        return Resources.FindObjectsOfTypeAll<Image>().Where(i => i.name == name && i.transform.parent == holder).ToArray();
    }

    [Fact]
    public void LoadBindsSettingsBringsEarlierDefaultsForwardAndPatches()
    {
        string cfg = File.ReadAllText("BepInEx/config/alnotra.sod.mapimprovements.cfg");
        // Only Key = value lines are counted; description and default lines start with "#", so 12
        // means twelve bound settings.
        Assert.Equal(12, cfg.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));
        Assert.Equal(3f, Plugin.PlaceScale.Value);
        Assert.Equal(2f, Plugin.FurnitureScale.Value);
        Assert.Equal(Plugin.FurnitureIcons.DefaultValue, Plugin.FurnitureIcons.Value);
        Assert.Equal(12, Plugin.ReleaseAsks.Value);
        // The file holds 2, not the seeded 2.5, so the replaced value was written back on binding.
        Assert.Contains("FurnitureIconScale = 2\n", cfg.Replace("\r", ""));
        // OpenMap alone carries six postfixes, and eight methods in all hold patches owned by the
        // plug-in's ID.
        Assert.Equal(6, Harmony.GetPatchInfo(typeof(MapController).GetMethod("OpenMap")).Postfixes.Count);
        Assert.Equal(8, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("alnotra.sod.mapimprovements")));
        Assert.Contains("Map Improvements 1.3.0 loaded", log.ToString());
    }

    [Fact]
    public void PlaceIconsGetTheScaleWithoutCompounding()
    {
        City city = Fresh();
        city.Diner.Setup();
        city.Diner.UpdateIcon();
        city.Diner.UpdateIcon();
        // A second UpdateIcon still leaves 3, not 9, so the scale is set rather than multiplied
        // onto the current one.
        Assert.Equal(3f, city.Diner.typeIcon.rectTransform.localScale.x);
    }

    [Fact]
    public void TrackedMarkersAreSized()
    {
        City city = Fresh();
        // Given a 10 by 10 size, the marker comes back 20 wide.
        Assert.Equal(20f, city.Map.AddNewTrackedObject(city.Node(1, 1, 0), new Vector2(10f, 10f)).sizeDelta.x);
    }

    [Fact]
    public void TrackedMarkersStaySolidOnOtherFloors()
    {
        City city = Fresh();
        NewNode other = city.Node(1, 1, 2), shown = city.Node(1, 1, 0);
        RectTransform marker = city.Map.AddNewTrackedObject(other, new Vector2(10f, 10f));
        var renderer = (CanvasRenderer)marker.GetComponent("CanvasRenderer");
        city.Map.UpdateTrackedObject(marker, other);
        // A marker tracking floor 2's node gets alpha 0.75 and returns to 1 once it tracks floor
        // 0's node.
        Assert.Equal(0.75f, renderer.GetAlpha());
        city.Map.UpdateTrackedObject(marker, shown);
        Assert.Equal(1f, renderer.GetAlpha());
        // 0 leaves the game's fading.
        With(Plugin.OtherFloorAlpha, 0f, () => city.Map.UpdateTrackedObject(marker, other));
        Assert.Equal(0.3f, renderer.GetAlpha());
    }

    [Fact]
    public void PlayerMarkerIsScaledUnlessAnotherModSizedIt()
    {
        City city = Fresh();
        RectTransform player = city.Map.playerCharacterRect;
        city.Map.OpenMap();
        Assert.Equal(2f, player.localScale.x);
        // The scale set here last time still counts as this mod's own.
        With(Plugin.PlayerScale, 2.5f, () => city.Map.OpenMap());
        Assert.Equal(2.5f, player.localScale.x);
        // After another mod sets 1.7, both later opens leave the marker alone, and the warning is
        // logged only once.
        player.localScale = new Vector3(1.7f, 1.7f, 1f);
        city.Map.OpenMap();
        city.Map.OpenMap();
        Assert.Equal(1.7f, player.localScale.x);
        Assert.Single(log.ToString().Split('\n'), l => l.Contains("already sized 1.7 by another mod"));
    }

    [Fact]
    public void BuildingsStayDrawnUntilTheThreshold()
    {
        City city = Fresh();
        MapAddressButtonController b = city.Diner;
        city.Map.OpenMap();
        // The first open raises the limit to 3000, but a value already above it, 5000, is kept
        // rather than lowered.
        Assert.Equal(3000, city.Game.maxDrawnMapIcons);
        city.Game.maxDrawnMapIcons = 5000;
        city.Map.OpenMap();
        Assert.Equal(5000, city.Game.maxDrawnMapIcons);

        b.GenerateMapImage();
        Texture2D tex = b.tex;
        // Here i runs from 1 to 11: eleven unload requests in one frame leave the same texture and
        // keep the building off mapUpdateList.
        for (int i = 1; i < 12; i++) b.UnloadMapImage();
        Assert.Same(tex, b.tex);
        Assert.DoesNotContain(b, city.Map.mapUpdateList);
        // A new frame counts from zero again; the twelfth request in one frame lets the building go.
        Time.frameCount++;
        for (int i = 1; i < 12; i++) b.UnloadMapImage();
        Assert.Same(tex, b.tex);
        b.UnloadMapImage();
        // The request that frees it is the twelfth, matching ReleaseAsks, asserted as 12 in the
        // first test.
        Assert.Null(b.tex);
        city.Map.CloseMap();
        // Closing the map writes a line with the "[MAP] drawn so far" text.
        Assert.Contains("[MAP] drawn so far", log.ToString());
    }

    [Fact]
    public void KeptBuildingsAreShownAgainUnlessRebuiltCappedOrSwitchedOff()
    {
        MapAddressButtonController b = Fresh().Diner;
        // A kept picture is shown again, unless a rebuild is pending.
        b.GenerateMapImage();
        Texture2D tex = b.tex;
        b.generatedImage.enabled = false;
        b.GenerateMapImage();
        Assert.Same(tex, b.tex);
        Assert.True(b.generatedImage.enabled);
        b.rebuildImage = true;
        b.GenerateMapImage();
        Assert.NotSame(tex, b.tex);

        // Past the cap, or with the setting off, the game's unload runs at once.
        Time.frameCount++;
        With(Plugin.MaxImages, 0, () => b.UnloadMapImage());
        Assert.Null(b.tex);
        // Drawn again so the second case has a texture to free.
        b.GenerateMapImage();
        With(Plugin.KeepImages, false, () => b.UnloadMapImage());
        Assert.Null(b.tex);
    }

    [Fact]
    public void FurnitureGetsIconsOncePerCity()
    {
        City city = Fresh();
        city.Map.OpenMap();
        city.Map.OpenMap();
        // Two opens still leave one icon on floor 2 and none on floor 1, so icons are added once
        // per city.
        Image icon = Assert.Single(Marks(city, "MapImprovementsIcon", 2));
        Assert.Equal(40f, icon.rectTransform.sizeDelta.x);
        Assert.Equal(120f, icon.rectTransform.anchoredPosition.x);
        Assert.Same(FurnitureIconsPatch.SpriteFor(city.Vending.furniture), icon.sprite);
        Assert.Empty(Marks(city, "MapImprovementsIcon", 1));
    }

    [Fact]
    public void FurnitureMatchesClassNamesIgnoresEmptyEntriesAndSkipsFloorsWithoutLayer()
    {
        City city = Fresh();
        city.Vending.furnitureClasses.Add(new FurnitureClass { name = "WaterCooler" });
        city.Furnish(city.Data.roomDirectory[0], "VendingMachine", city.Node(1, 1, 7));
        // Lowercase "cooler" picks up the WaterCooler class, while the machine on floor 7 gets no
        // icon, since that floor has no map layer.
        With(Plugin.FurnitureIcons, ",cooler,,", () => city.Map.OpenMap());
        Assert.Single(Marks(city, "MapImprovementsIcon", 2));
        Assert.Empty(Marks(city, "MapImprovementsIcon", 1));
        // Fresh runs inside With, so this city is built and opened with the scale at 0; it also
        // destroys the earlier city's icons, so the check covers this city alone.
        With(Plugin.FurnitureScale, 0f, () => Fresh().Map.OpenMap());
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Image>(), i => i.name == "MapImprovementsIcon");
        city = Fresh();
        city.Furnish(city.Data.roomDirectory[0], "VendingMachine", city.Node(1, 1, 7));
        city.Map.OpenMap();
        // With default settings, the same layout logs one icon added and the floor-7 machine as
        // skipped.
        Assert.Contains("1 furniture icons added, 1 skipped (no map floor)", log.ToString());
    }

    [Fact]
    public void ControlRoomsAreMarkedOnEveryFloorOncePerCity()
    {
        City city = Fresh();
        city.Map.OpenMap();
        city.Map.OpenMap();
        // Two opens still give a single mark on each of floors 0 to 2; floor 1's mark is opaque
        // and the others are at 0.45.
        Image own = Assert.Single(Marks(city, "MapImprovementsControlRoom", 1));
        Assert.Equal(1f, own.color.a);
        Assert.Same(city.ControlRoom.gameLocation.thisAsAddress.addressPreset.evidenceIconLarge, own.sprite);
        Assert.Equal(0.45f, Assert.Single(Marks(city, "MapImprovementsControlRoom", 0)).color.a);
        Assert.Single(Marks(city, "MapImprovementsControlRoom", 2));
    }

    [Fact]
    public void ControlRoomWithoutSecurityFurnitureGetsACameraAtItsCentre()
    {
        City city = Fresh();
        // Renaming the camera and clearing the evidence icon leave the room with neither, so its
        // mark takes the camera sprite at the room's centre, (60, 100) here.
        city.Camera.furniture.name = "Desk";
        var camera = new FurniturePreset { name = "SecurityCamera", map = new Texture2D(8, 8) };
        city.ControlRoom.gameLocation.thisAsAddress.addressPreset.evidenceIconLarge = null;
        city.Map.OpenMap();
        Image mark = Assert.Single(Marks(city, "MapImprovementsControlRoom", 0));
        Assert.Equal(60f, mark.rectTransform.anchoredPosition.x);
        Assert.Equal(100f, mark.rectTransform.anchoredPosition.y);
        Assert.Same(FurnitureIconsPatch.SpriteFor(camera), mark.sprite);
        // 0 builds nothing.
        With(Plugin.GhostAlpha, 0f, () => Fresh().Map.OpenMap());
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Image>(), i => i.name == "MapImprovementsControlRoom");
    }

    [Fact]
    public void BodiesAreMarkedByModeAndNeverWhenTakenAway()
    {
        City city = Fresh();
        city.Map.OpenMap();
        // By default, one body mark sits on floor 0 with IconDeath at full alpha and one at 0.45
        // on floor 1. All gives two marks on floor 1, and Off removes the floor-0 mark on the next
        // open.
        Image own = Assert.Single(Marks(city, "MapImprovementsBody", 0));
        Assert.Equal("IconDeath", own.sprite.name);
        Assert.Equal(1f, own.color.a);
        Assert.Equal(0.45f, Assert.Single(Marks(city, "MapImprovementsBody", 1)).color.a);
        With(Plugin.BodyMarkers, "All", () => city.Map.OpenMap());
        Assert.Equal(2, Marks(city, "MapImprovementsBody", 1).Length);
        With(Plugin.BodyMarkers, "Off", () => city.Map.OpenMap());
        Assert.Empty(Marks(city, "MapImprovementsBody", 0));
    }

    [Fact]
    public void ZoomOutDividesTheGamesMinimumOnce()
    {
        City city = Fresh();
        city.Map.OpenMap();
        city.Map.OpenMap();
        // Two opens give limits of 0.25 and 4, and ZoomOut 0.5 then gives 0.5 rather than a value
        // taken from 0.25, so each open starts again from the game's own limit.
        Assert.Equal(0.25f, city.Map.zoomController.zoomLimit.x);
        Assert.Equal(4f, city.Map.zoomController.zoomLimit.y);
        With(Plugin.ZoomOut, 0.5f, () => city.Map.OpenMap());
        Assert.Equal(0.5f, city.Map.zoomController.zoomLimit.x);
    }
}
