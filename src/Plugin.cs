using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace SoDMapImprovements
{
    /// <summary>
    /// The plugin id is also the Harmony id used in Load; changing it makes BepInEx treat this as a
    /// different plugin with a new config file.
    /// </summary>
    [BepInPlugin("alnotra.sod.mapimprovements", "Map Improvements", VER)]
    public sealed class Plugin : BasePlugin
    {
        public const string VER = "1.3.0";

        // --- 1.3: buildings stay drawn ---
        internal static ConfigEntry<bool> KeepImages;
        internal static ConfigEntry<int> MaxImages;
        internal static ConfigEntry<int> ReleaseAsks;

        // --- furniture icons on the map ---
        // Furniture gets no map icon of its own in the game; which pieces get one is a
        // list in the config.
        internal static ConfigEntry<float> FurnitureScale;
        internal static ConfigEntry<string> FurnitureIcons;

        /// <summary>
        /// Config entries are bound before any patch is applied, so every patch can read its
        /// setting from the first call.
        /// </summary>
        public override void Load()
        {
            L = Log;
            PlaceScale = Config.Bind("Icons", "PlaceIconScale", 2.0f,
                "Size of shop, business and building icons on the map (1 = vanilla).");
            PlayerScale = Config.Bind("Icons", "PlayerIconScale", 2.0f,
                "Size of your own marker on the map (1 = vanilla). Left alone when another mod already resizes it.");
            TrackedScale = Config.Bind("Icons", "TrackedIconScale", 2.0f,
                "Size of markers for tracked people and objects (1 = vanilla).");
            KeepImages = Config.Bind("Map", "KeepDrawnBuildings", true,
                "Keep buildings drawn on the map, so scrolling back or reopening the map does not redraw them.");
            // Twelve stays well above the three routine requests per frame, so only an unusual
            // burst lets a kept building go.
            ReleaseAsks = Config.Bind("Map", "ReleaseAfterAsksPerFrame", 12,
                "A kept building is let go only when the game asks to unload it this many times in one frame (it asks 3 times as a matter of course).");
            // This value is both the cap on kept buildings and the value the game's own
            // drawn-building limit is raised to when the map opens.
            MaxImages = Config.Bind("Map", "MaxDrawnBuildings", 3000,
                "How many drawn buildings are kept at most. Past this, buildings out of view are unloaded again as in the base game. Lower it if the game uses too much memory.");
            FurnitureScale = Config.Bind("Icons", "FurnitureIconScale", 2.0f,
                "Size of the extra map icons for vending machines and the other furniture below, in floor tiles (0 = off).");
            FurnitureIcons = Config.Bind("Icons", "FurnitureWithIcons",
                "VendingMachine,ColaMachine,SnackMachine,CigaretteMachine,ElGenMachine,PoliceAutomat",
                "Furniture that gets its own map icon: a part of the internal furniture or furniture class name, comma separated.");
            BodyMarkers = Config.Bind("Icons", "BodyMarkers", "Found",
                "Mark bodies on the map, with a faded marker on the other floors of their building. Found = only bodies that have been found, All = every body (gives away murders nobody has found yet), Off.");
            GhostAlpha = Config.Bind("Icons", "ControlRoomsOnAllFloors", 0.45f,
                "Control rooms get the camera icon on their own floor, and a faded one on every other floor of their building, so they are easy to find. 0 = off, 1 = not faded.");
            ZoomOut = Config.Bind("Map", "ZoomOutFactor", 2.0f,
                "How much further out you can zoom the map (2 = twice as far as the game allows). 1 = the game's own limit.");
            OtherFloorAlpha = Config.Bind("Icons", "TrackedOnOtherFloorsOpacity", 0.75f,
                "How solid the markers of tracked people are while they are on another floor than the one you are looking at (0 = the game's own faded look, 1 = not faded at all).");
            // Only a stored value of exactly 2.5 is changed; any other value the user set is left
            // as it is.
            if (System.Math.Abs(FurnitureScale.Value - 2.5f) < 0.001f)
            {
                // an earlier default of 2.5 is brought to the current one
                FurnitureScale.Value = 2.0f;
            }
            // Only exact matches of the earlier default strings are replaced, so a list the user
            // edited survives.
            if (FurnitureIcons.Value == "Vending" || FurnitureIcons.Value == "VendingMachine,ColaMachine,SnackMachine,CigaretteMachine")
            {
                // earlier defaults are replaced by the current list
                FurnitureIcons.Value = (string)FurnitureIcons.DefaultValue;
            }
            // Each patch class is applied on its own; MapController.OpenMap has postfixes in six
            // of them, which all run when the map opens.
            var h = new Harmony("alnotra.sod.mapimprovements");
            h.PatchAll(typeof(IconPatches));
            h.PatchAll(typeof(MapPatches));
            h.PatchAll(typeof(FurnitureIconsPatch));
            h.PatchAll(typeof(ControlRoomGhosts));
            h.PatchAll(typeof(BodyMarkersPatch));
            h.PatchAll(typeof(ZoomOutPatch));
            h.PatchAll(typeof(TrackedFadePatch));
            Log.LogInfo($"Map Improvements {VER} loaded");
        }

        internal static ManualLogSource L;
        internal static ConfigEntry<float> GhostAlpha;
        internal static ConfigEntry<float> ZoomOut;
        internal static ConfigEntry<float> OtherFloorAlpha;
        internal static ConfigEntry<string> BodyMarkers;

        // icon sizes: place icons (shops, businesses, buildings), the player marker and
        // the tracked-object markers, each with its own setting
        internal static ConfigEntry<float> PlaceScale;
        internal static ConfigEntry<float> PlayerScale;
        internal static ConfigEntry<float> TrackedScale;

        // timing of the building draws, logged when the map closes
        internal static readonly Stopwatch Sw = new Stopwatch();
        /// <summary>
        /// These counters are never reset, so the close-map log shows totals since the game
        /// started, not per map session.
        /// </summary>
        internal static int Built;      // buildings drawn, since the game started
        internal static int Kept;       // unload requests skipped
        internal static int Allowed;    // unload requests carried out
        /// <summary>
        /// Sum of the time spent in GenerateMapImage for buildings actually drawn; shown pictures
        /// that were reused add nothing.
        /// </summary>
        internal static double BuildMs;
    }
}
