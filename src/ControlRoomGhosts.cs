using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SoDMapImprovements
{
    /// <summary>
    /// Security control rooms get a marker on every floor of their building. The marker is full
    /// strength on the control room's own floor and faded on the others, under the GhostAlpha
    /// setting. Markers are built once per city.
    /// </summary>
    [HarmonyPatch]
    internal static class ControlRoomGhosts
    {
        /// <summary>What to look for: furniture whose preset name suggests security equipment
        /// (security cameras, CCTV, camera monitors, surveillance).</summary>
        private static readonly System.Text.RegularExpressions.Regex Security
            = new System.Text.RegularExpressions.Regex("secur|cctv|camera|monitor|surveil",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// The city markers were last placed for. Later opens for the same city return early, so
        /// markers are not stacked a second time.
        /// </summary>
        private static CityData builtFor;

        [HarmonyPatch(typeof(MapController), "OpenMap")]
        [HarmonyPostfix]
        private static void Open(MapController __instance)
        {
            try
            {
                float alpha = Mathf.Clamp01(Plugin.GhostAlpha.Value);
                CityData city = CityData.Instance;
                // A GhostAlpha of 0 or less builds nothing at all, not even the full-strength
                // marker on the control room's own floor.
                if (alpha <= 0f || city == null || builtFor == city || __instance.mapLayers == null) return;

                // The camera symbol: a furniture preset that places a security camera.
                FurniturePreset camera = null;
                foreach (var fp in Resources.FindObjectsOfTypeAll<FurniturePreset>())
                    if (fp != null && fp.name == "SecurityCamera" && fp.map != null) { camera = fp; break; }

                // The vanilla camera sprite, for the plain marker (no map art).
                Sprite camSprite = null;
                foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
                    if (s != null && s.name == "IconCamera") { camSprite = s; break; }

                // The type icons the map's address buttons draw with, counted for the log; the
                // first one's colour is kept for the camera marker.
                var icons = new SortedDictionary<string, int>();
                Color? camColour = null;
                foreach (var ic in Resources.FindObjectsOfTypeAll<MapAddressButtonController>())
                {
                    // FindObjectsOfTypeAll also returns objects that are in no scene, such as
                    // assets and prefabs, so only buttons in a valid scene are counted.
                    if (ic == null || !ic.gameObject.scene.IsValid() || ic.typeIcon == null || ic.typeIcon.sprite == null) continue;
                    string nm = ic.typeIcon.sprite.name;
                    // Camera icons carry their address preset name so the log shows which kinds of
                    // address draw a camera.
                    if (nm == "IconCamera")
                        nm += " (" + (ic.gameLocation?.thisAsAddress?.addressPreset?.name ?? "?") + ")";
                    icons[nm] = icons.TryGetValue(nm, out int c) ? c + 1 : 1;
                    // The colour comes from the first valid button of any type, not only a camera
                    // one.
                    if (camColour == null) camColour = ic.typeIcon.color;
                }
                Plugin.L.LogInfo("[ICONS] map icons in use: " + string.Join(", ",
                    icons.Select(kv => kv.Key + " " + kv.Value)));

                // Several buttons can share one address, so the native pointer keeps each control
                // room to a single pass.
                var done = new HashSet<IntPtr>();
                int found = 0, placed = 0;
                foreach (var b in Resources.FindObjectsOfTypeAll<MapAddressButtonController>())
                {
                    if (b == null || !b.gameObject.scene.IsValid()) continue;
                    NewAddress addr = b.gameLocation?.thisAsAddress;
                    if (addr == null || addr.addressPreset == null
                        || addr.addressPreset.name != "ControlRoom") continue;
                    if (!done.Add(addr.Pointer)) continue;
                    found++;

                    // int.MinValue matches no layer, so a room with no known floor gets only faded
                    // markers.
                    int homeFloor = addr.floor != null ? addr.floor.floor : int.MinValue;

                    // Every furnished piece with a map symbol in this location's rooms whose preset
                    // matches ...
                    var ghosts = new List<(Vector3 pos, FurniturePreset fp)>();
                    var names = new SortedSet<string>();
                    for (int ri = 0; addr.rooms != null && ri < addr.rooms.Count; ri++)
                    {
                        var list = addr.rooms[ri]?.individualFurniture;
                        for (int i = 0; list != null && i < list.Count; i++)
                        {
                            FurnitureLocation fl = list[i];
                            FurniturePreset fp = fl?.furniture;
                            if (fp == null || fp.map == null || fl.anchorNode == null) continue;
                            names.Add(fp.name);
                            // Every name with a map symbol goes into the log list, matching or
                            // not; a null name is tested as an empty string.
                            if (Security.IsMatch(fp.name ?? ""))
                                ghosts.Add((fl.anchorNode.nodeCoord, fp));
                        }
                    }

                    // ... and when none matches, a single security camera at the centre of the
                    // control room.
                    if (ghosts.Count == 0 && camera != null
                        && addr.nodes != null && addr.nodes.Count > 0)
                    {
                        // The mean of the node coordinates: nodes at (2,4) and (4,6) give (3,5).
                        // The averaged z is later replaced by each layer's floor.
                        Vector3 centre = Vector3.zero;
                        foreach (NewNode nd in addr.nodes) centre += nd.nodeCoord;
                        ghosts.Add((centre / addr.nodes.Count, camera));
                    }

                    // Diagnostics for the first few control rooms.
                    if (found <= 3) Plugin.L.LogInfo($"[ICONS] control room '{addr.name}' floor {homeFloor}, "
                        + $"picture '{addr.addressPreset.evidenceIconLarge?.name}': furniture with map symbols "
                        + $"{string.Join(", ", names)}; markers {ghosts.Count}{(ghosts.Count > 0 ? " (" + ghosts[0].fp.name + ")" : "")}");
                    // A room with no marker still counts as found.
                    if (ghosts.Count == 0) continue;

                    // The building's floor range (all floors when it is unknown).
                    int lo = int.MaxValue, hi = int.MinValue;
                    // If reading the building's floors fails, the range stays unknown and the room
                    // is marked on all layers instead of on none.
                    try
                    {
                        Il2CppSystem.Collections.Generic.Dictionary<int, NewFloor> floors = addr.building?.floors;
                        if (floors != null)
                        {
                            foreach (var kv in floors) { lo = Math.Min(lo, kv.Key); hi = Math.Max(hi, kv.Key); }
                        }
                    }
                    catch { }

                    foreach (var byFloor in __instance.mapLayers)
                    {
                        int floor = byFloor.Key;
                        if (byFloor.Value.baseContainer == null) continue;
                        if (!(lo > hi || (floor >= lo && floor <= hi))) continue;
                        float opacity = floor == homeFloor ? 1.0f : alpha;
                        foreach (var g in ghosts)
                        {
                            Vector3 nc = g.pos;
                            // The layer's floor is used as z so the marker lands on that layer's
                            // map.
                            Vector2 p = __instance.NodeCoordToMap(new Vector3(nc.x, nc.y, floor));
                            // One node step along x, in map units, so markers scale with the map.
                            // With a step of 12 and FurnitureScale 2, a marker is 12 × 2 × 1.5 = 36
                            // wide.
                            float cell = (__instance.NodeCoordToMap(new Vector3(nc.x + 1f, nc.y, floor)) - p).magnitude;
                            var go = new GameObject("MapImprovementsControlRoom");
                            var rt = go.AddComponent<RectTransform>();
                            rt.SetParent(FurnitureIconsPatch.HolderFor(byFloor.Value.baseContainer), false);
                            // With both anchors at the lower-left corner, anchoredPosition is
                            // measured from the holder's lower-left corner.
                            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
                            rt.pivot = new Vector2(0.5f, 0.5f);
                            rt.anchoredPosition = p;
                            // FurnitureScale below 1 is raised to 1, so a marker is never smaller
                            // than 1.5 cells.
                            float sd = Math.Max(1f, Plugin.FurnitureScale.Value) * 1.5f;
                            rt.sizeDelta = new Vector2(cell * sd, cell * sd);
                            var img = go.AddComponent<Image>();
                            // The marker takes no raycasts, so clicks pass through to the map
                            // buttons beneath it.
                            img.raycastTarget = false;
                            img.preserveAspect = true;
                            Sprite symbol = addr.addressPreset.evidenceIconLarge;
                            if (symbol != null)
                            {
                                // The address's own picture, tinted dark; full strength on its own
                                // floor, faded on the others.
                                img.sprite = symbol;
                                img.color = new Color(0.06f, 0.2f, 0.31f, opacity);
                            }
                            else if (camSprite != null)
                            {
                                img.sprite = camSprite;
                                Color c = camColour ?? new Color(0.12f, 0.12f, 0.30f, 1f);
                                // Weighted brightness. A light colour, such as white at 1.0, is
                                // above 0.5 and is swapped for dark blue so it stands out on the
                                // map.
                                if (0.3f * c.r + 0.59f * c.g + 0.11f * c.b > 0.5f) c = new Color(0.12f, 0.12f, 0.30f, 1f);
                                img.color = new Color(c.r, c.g, c.b, opacity);
                            }
                            else
                            {
                                img.sprite = FurnitureIconsPatch.SpriteFor(g.fp);
                                img.color = new Color(1f, 1f, 1f, opacity);
                            }
                            placed++;
                        }
                    }
                }
                // Set only once something was placed, so a city with no markers is tried again on
                // the next open.
                if (placed > 0) builtFor = city;
                Plugin.L.LogInfo($"[ICONS] control rooms: {found} found, {placed} faded markers on other floors, "
                    + $"camera symbol {(camera != null ? "found" : "not found")}, camera icon {(camSprite != null ? "found" : "not found")}");
            }
            catch (Exception e) { Plugin.L.LogError("[ICONS] control room markers: " + e); }
        }
    }
}
