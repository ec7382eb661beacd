/*
 * Adds map icons for chosen pieces of furniture when the map opens. The postfix runs once for each
 * CityData instance. It walks every room's furniture and joins each piece's name and class names.
 * That string is matched against the configured words, ignoring case. Each match gets an Image at
 * its anchor node's map position, sized in floor tiles. SpriteFor caches one Sprite per map
 * texture, and HolderFor gives each floor's base container one sibling container. The counts are
 * logged at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;

namespace SoDMapImprovements
{
    // Icons for furniture on the map: every piece of furniture in the room directory
    // whose name or class names contain one of the configured words gets an icon made
    // from its map picture, on its floor, in a container of its own next to the floor's
    // base container.
    [HarmonyPatch]
    internal static class FurnitureIconsPatch
    {
        /// <summary>
        /// Keyed by texture pointer, so furniture that shares a map texture shares one Sprite.
        /// </summary>
        static readonly Dictionary<nint, Sprite> sprites = new Dictionary<nint, Sprite>();

        // One icon container per floor, created once per floor and reused.
        static readonly Dictionary<nint, RectTransform> holders = new Dictionary<nint, RectTransform>();

        // Names of all furniture with a map picture and how often each was found, for the log.
        static readonly SortedDictionary<string, int> seenNames = new SortedDictionary<string, int>();

        internal static Sprite SpriteFor(FurniturePreset p)
        {
            Texture2D t = p.map;
            if (t == null) return null;
            // The Unity null check makes a cached sprite that has since been destroyed get created
            // again.
            if (sprites.TryGetValue(t.Pointer, out var s) && s != null) return s;
            // Covers the whole texture with its pivot at the centre.
            s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
            sprites[t.Pointer] = s;
            return s;
        }

        internal static RectTransform HolderFor(RectTransform baseC)
        {
            // Keyed by the base container's pointer; a destroyed holder is replaced by a new one.
            if (holders.TryGetValue(baseC.Pointer, out var h) && h != null) return h;
            h = new GameObject("MapImprovementsIcons").AddComponent<RectTransform>();
            // Placed just above the base container and laid out like it.
            h.SetParent(baseC.parent, false);
            // As the next sibling it is drawn after the base container, so icons sit above that
            // floor's map.
            h.SetSiblingIndex(baseC.GetSiblingIndex() + 1);
            h.anchorMin = baseC.anchorMin; h.anchorMax = baseC.anchorMax;
            h.pivot = baseC.pivot; h.anchoredPosition = baseC.anchoredPosition;
            h.sizeDelta = baseC.sizeDelta; h.localScale = baseC.localScale;
            h.localRotation = baseC.localRotation;
            holders[baseC.Pointer] = h;
            return h;
        }

        static CityData builtFor;

        // Once per city, when the map is opened.
        [HarmonyPatch(typeof(MapController), "OpenMap")]
        [HarmonyPostfix]
        static void Open(MapController __instance)
        {
            try
            {
                float s = Plugin.FurnitureScale.Value;
                CityData data = CityData.Instance;
                // A scale of zero or less turns the feature off.
                if (s <= 0 || data == null || data.roomDirectory == null || builtFor == data) return;
                // Set before the list is read, so an empty list or an exception part-way through
                // still counts as done for this city.
                builtFor = data;
                // For example, " Cola, ,Snack" becomes ["Cola", "Snack"].
                string[] wanted = Plugin.FurnitureIcons.Value.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                if (wanted.Length == 0) return;
                int icons = 0, skipped = 0;
                var perName = new SortedDictionary<string, int>();
                for (int i = 0; i < data.roomDirectory.Count; i++)
                {
                    var list = data.roomDirectory[i]?.individualFurniture;
                    for (int j = 0; list != null && j < list.Count; j++)
                    {
                        FurnitureLocation fl = list[j];
                        FurniturePreset p = fl?.furniture;
                        if (p == null || fl.anchorNode == null) continue;
                        string called = p.name ?? "";
                        // Counts every piece with a map picture, matched or not.
                        if (p.map != null) seenNames[called] = seenNames.TryGetValue(called, out int has) ? has + 1 : 1;
                        // matched against the furniture name and its class names
                        string names = called;
                        // When furnitureClasses is null, the comparison with a null Count is false
                        // and the loop is skipped. Otherwise names becomes, for example,
                        // "Desk|Office".
                        for (int k = 0; k < fl.furnitureClasses?.Count; k++) names = names + '|' + fl.furnitureClasses[k]?.name;
                        bool match = false;
                        foreach (var w in wanted)
                        {
                            // Substring match, so "Machine" matches both "ColaMachine" and
                            // "SnackMachine".
                            if (names.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) { match = true; break; }
                        }
                        if (!match) continue;
                        Vector3Int c = fl.anchorNode.nodeCoord;
                        // The node's z is the floor key in mapLayers. A floor the map lacks is
                        // skipped and counted.
                        if (!__instance.mapLayers.ContainsKey(c.z)) { skipped++; continue; }
                        MapController.MapLayer layer = __instance.mapLayers[c.z];
                        if (layer.baseContainer == null) { skipped++; continue; }
                        Vector2 at = __instance.NodeCoordToMap(new Vector3(c.x, c.y, c.z));
                        // One node step along x, measured on the map, gives the size of a tile.
                        float cell = (__instance.NodeCoordToMap(new Vector3(c.x + 1, c.y, c.z)) - at).magnitude;
                        var o = new GameObject("MapImprovementsIcon");
                        RectTransform rt = o.AddComponent<RectTransform>();
                        rt.SetParent(HolderFor(layer.baseContainer), false);
                        // With the anchor at the holder's lower-left corner, `at` is measured from
                        // that corner.
                        rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
                        rt.pivot = new Vector2(0.5f, 0.5f);
                        rt.anchoredPosition = at;
                        // For example, a 10-unit tile with scale 2 gives a 20 by 20 icon.
                        rt.sizeDelta = new Vector2(cell * s, cell * s);
                        Image im = o.AddComponent<Image>();
                        // Keeps the icon from catching clicks meant for the map beneath it.
                        im.raycastTarget = false;
                        im.sprite = SpriteFor(p);
                        // Keeps a non-square picture undistorted inside the square icon.
                        im.preserveAspect = true;
                        icons++;
                        perName[called] = perName.TryGetValue(called, out int seen) ? seen + 1 : 1;
                    }
                }
                foreach (var kv in perName) Plugin.L.LogInfo($"[ICONS] {kv.Key}: {kv.Value} on the map");
                Plugin.L.LogInfo($"[ICONS] furniture with a map symbol: {string.Join(", ", seenNames.Select(kv => kv.Key + " " + kv.Value))}");
                // Cleared so the next city's log counts only its own furniture.
                seenNames.Clear();
                Plugin.L.LogInfo($"[ICONS] {icons} furniture icons added{(skipped > 0 ? $", {skipped} skipped (no map floor)" : "")}");
            }
            catch (Exception ex) { Plugin.L.LogError("[ICONS] furniture icons: " + ex); }
        }
    }
}
