/*
 * Runs after the map opens. It removes the markers left from the previous open, then draws a dark
 * red skull image for each dead citizen on every map layer within the floor range of the building
 * the body lies in. The BodyMarkers setting picks Off, Found (reported deaths only) or All. The
 * icon is searched for once and cached. Each created object is kept in a list so the next open can
 * destroy it, and two ID sets keep each body's log line to a single write across opens.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime;

namespace SoDMapImprovements
{
    /// <summary>
    /// Marks dead bodies with a skull on the map, on every floor of the building they lie in.
    /// The list of dead citizens is the game's own (CityData.citizenDirectory). By default only
    /// bodies whose death has been reported are marked ("Found"); "All" marks every body still in
    /// the world, "Off" none. Bodies taken away are never marked.
    /// </summary>
    [HarmonyPatch]
    internal static class BodyMarkersPatch
    {
        /// <summary>
        /// Cached result of FindIcon. It can be null, in which case each Image is left without a
        /// sprite and the log reports "plain square".
        /// </summary>
        private static Sprite icon;
        /// <summary>
        /// Set before the search so a failed (null) search is not repeated on every open.
        /// </summary>
        private static bool looked;
        /// <summary>
        /// Every marker created by the last open, destroyed at the start of the next one.
        /// </summary>
        private static readonly List<GameObject> made = new List<GameObject>();
        /// <summary>Taken bodies, logged once each (the match is re-run on every open).</summary>
        private static readonly HashSet<int> skipped = new HashSet<int>();
        /// <summary>Bodies already reported in the log.</summary>
        private static readonly HashSet<int> marked = new HashSet<int>();

        [HarmonyPatch(typeof(MapController), "OpenMap")]
        [HarmonyPostfix]
        private static void Open(MapController __instance)
        {
            try
            {
                // Runs before the Off check, so switching the setting to Off still clears the
                // markers already drawn.
                foreach (GameObject g in made) if (g != null) UnityEngine.Object.Destroy(g);
                made.Clear();

                // A null setting counts as Found, and so does any value other than Off or All.
                string mode = (Plugin.BodyMarkers.Value ?? "Found").Trim();
                if (mode.Equals("Off", StringComparison.OrdinalIgnoreCase)) return;
                bool evenUnfound = mode.Equals("All", StringComparison.OrdinalIgnoreCase);

                CityData city = CityData.Instance;
                if (city?.citizenDirectory == null || __instance.mapLayers == null) return;

                if (!looked) { looked = true; icon = FindIcon(); }
                // Opacity for floors other than the body's own. For example, a GhostAlpha of 0.05
                // becomes 0.15, so faded markers stay visible.
                float alpha = Mathf.Clamp(Plugin.GhostAlpha.Value, 0.15f, 1.0f);

                int drawn = 0;
                for (int i = 0; i < city.citizenDirectory.Count; i++)
                {
                    Citizen c = city.citizenDirectory[i];
                    if (c == null || !c.isDead) continue;
                    if (c.removedFromWorld)
                    {
                        // HashSet.Add returns false for an ID already present, so each taken body
                        // is logged only once.
                        if (skipped.Add(c.humanID))
                        {
                            string where = "";
                            // Any exception while reading the death location leaves the location
                            // empty, and the log then says "unknown".
                            try { where = c.death?.GetDeathLocation()?.name ?? ""; } catch { }
                            Plugin.L.LogInfo($"[ICONS] not marked: {c.GetCitizenName()}, taken away "
                                + $"(died at {(where.Length > 0 ? where : "unknown")}, reported {c.death?.reported ?? false})");
                        }
                        continue;
                    }
                    // By default only the bodies somebody actually knows about (reported as a crime).
                    if (!evenUnfound && (c.death == null || !c.death.reported)) continue;
                    NewNode node = c.currentNode;
                    if (node == null) continue;

                    // All floors of the building.
                    int home = node.nodeCoord.z, lo = home, hi = home;
                    try
                    {
                        Il2CppSystem.Collections.Generic.Dictionary<int, NewFloor> floors = node.building?.floors;
                        if (floors != null)
                        {
                            foreach (var kv in floors) { lo = Math.Min(lo, kv.Key); hi = Math.Max(hi, kv.Key); }
                        }
                    }
                    catch { }

                    // The position comes from the body's transform, while the size comes from the
                    // map distance of one node step along x on the body's floor.
                    Vector2 p = __instance.RealPosToMap(c.transform.position);
                    float cell = (__instance.NodeCoordToMap(new Vector3(node.nodeCoord.x + 1, node.nodeCoord.y, home))
                        - __instance.NodeCoordToMap(new Vector3(node.nodeCoord.x, node.nodeCoord.y, home))).magnitude;
                    // Counts bodies, not images; one body yields one image per floor in range.
                    drawn++;

                    if (marked.Add(c.humanID))
                    {
                        string where = "";
                        try { where = c.death?.GetDeathLocation()?.name ?? ""; } catch { }
                        Plugin.L.LogInfo($"[ICONS] marked: {c.GetCitizenName()}, lies at "
                            + $"{c.currentGameLocation?.name ?? "?"} (died at {(where.Length > 0 ? where : "unknown")})");
                    }

                    foreach (var layer in __instance.mapLayers)
                    {
                        int floor = layer.Key;
                        if (layer.Value.baseContainer == null || floor < lo || floor > hi) continue;
                        var go = new GameObject("MapImprovementsBody");
                        var rt = go.AddComponent<RectTransform>();
                        rt.SetParent(FurnitureIconsPatch.HolderFor(layer.Value.baseContainer), false);
                        rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
                        rt.pivot = new Vector2(0.5f, 0.5f);
                        rt.anchoredPosition = p;
                        // A FurnitureScale below 1 is raised to 1. With a cell of 12 and a scale
                        // of 0.5, the marker is 12 × 1 × 1.5 = 18 wide.
                        float sd = Math.Max(1f, Plugin.FurnitureScale.Value) * 1.5f;
                        rt.sizeDelta = new Vector2(cell * sd, cell * sd);
                        var img = go.AddComponent<Image>();
                        img.raycastTarget = false;
                        img.preserveAspect = true;
                        img.sprite = icon;
                        // Full opacity on the body's own floor, the clamped GhostAlpha on the
                        // others.
                        img.color = new Color(0.55f, 0.05f, 0.05f, floor == home ? 1f : alpha);
                        made.Add(go);
                    }
                }
                if (drawn > 0)
                    Plugin.L.LogInfo($"[ICONS] {drawn} bodies marked ({mode}), icon '{icon?.name ?? "plain square"}'");
            }
            catch (Exception e) { Plugin.L.LogError("[ICONS] body markers: " + e); }
        }

        /// <summary>The game's own death icon ("IconDeath"); failing that, the sprite whose name
        /// holds the earliest of the key words, names starting with "icon" preferred.</summary>
        private static Sprite FindIcon()
        {
            // An exact name match wins outright, before the keyword scan goes through all sprites
            // a second time.
            foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
                if (s != null && s.name == "IconDeath") return s;

            string[] keys = { "death", "skull", "corpse", "body", "dead", "murder", "victim", "crime" };
            var seen = new List<string>();
            Sprite best = null;
            int bestScore = int.MaxValue;
            foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (s == null || s.name == null) continue;
                string n = s.name.ToLowerInvariant();
                for (int k = 0; k < keys.Length; k++)
                {
                    if (!n.Contains(keys[k])) continue;
                    // Only the first 30 matching names are kept for the log line.
                    if (seen.Count < 30) seen.Add(s.name);
                    // The score is the index of the first key word the name contains; the break
                    // below stops at that first word. A lower score wins. On a tie, a later sprite
                    // replaces the current best only if its name starts with "icon". For example,
                    // "ui_skull" (score 1) beats "body_map" (score 3), and a later "iconskull"
                    // then replaces "ui_skull".
                    if (k < bestScore || (k == bestScore && n.StartsWith("icon")))
                    {
                        best = s; bestScore = k;
                    }
                    break;
                }
            }
            Plugin.L.LogInfo("[ICONS] body icon candidates: " + string.Join(", ", seen));
            // Null when no sprite name contains any key word.
            return best;
        }
    }
}
