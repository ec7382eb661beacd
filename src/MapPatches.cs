using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SoDMapImprovements
{
    // 1.3: buildings stay drawn. The game's unload requests are refused below a
    // threshold of requests per frame, so drawn buildings are kept, and a kept building
    // whose picture has not changed is shown again instead of being drawn anew.
    [HarmonyPatch]
    internal static class MapPatches
    {
        internal static bool MapOpen;
        internal static int MaxAsks;
        /// <summary>
        /// Kept buildings by native pointer, each with the order number of its last draw; the
        /// pointer stays valid only while the game object lives.
        /// </summary>
        static readonly Dictionary<nint, int> loaded = new Dictionary<nint, int>();
        static int order;
        static bool reused;
        static int Reused;
        static int Rebuilt;

        [HarmonyPatch(typeof(MapAddressButtonController), nameof(MapAddressButtonController.UnloadMapImage))]
        [HarmonyPrefix]
        static bool Unload(MapAddressButtonController __instance)
        {
            nint k = __instance.Pointer;
            int f = Time.frameCount;
            // Request counts apply to a single frame, so the first request in a new frame clears
            // every count.
            if (f != askFrame) { askFrame = f; asks.Clear(); }
            // Once more buildings are kept than allowed, every request goes through until the
            // count falls back to the limit.
            if (!Plugin.KeepImages.Value || loaded.Count > Plugin.MaxImages.Value)
                return Release(k);

            // The game asks for an unload several times in a frame as a matter of course;
            // only when the count reaches the threshold is the building let go.
            int n = asks.TryGetValue(k, out int m) ? m + 1 : 1;
            // Highest count seen, kept only for the close-map log.
            if (n > MaxAsks) MaxAsks = n;
            // With the default of 12, requests 1 to 11 in a frame are refused and the 12th lets
            // the building go.
            if (n >= Plugin.ReleaseAsks.Value) return Release(k);
            asks[k] = n;
            Plugin.Kept++;
            // A kept building is also taken off the game's update list.
            try
            {
                MapController mc = MapController.Instance;
                if (mc != null && mc.mapUpdateList != null) mc.mapUpdateList.Remove(__instance);
            }
            catch { }
            // Returning false skips the game's UnloadMapImage, so the picture and texture stay in
            // place.
            return false;
        }

        /// <summary>
        /// Returns true so the game's own unload runs after the building is forgotten here.
        /// </summary>
        static bool Release(nint k)
        {
            loaded.Remove(k);
            asks.Remove(k);
            Plugin.Allowed++;
            return true;
        }

        // When the map opens, the game's limit of drawn buildings is raised to the
        // configured maximum.
        [HarmonyPatch(typeof(MapController), nameof(MapController.OpenMap))]
        [HarmonyPostfix]
        static void Open()
        {
            MapOpen = true;
            try
            {
                Game g = Game.Instance;
                // The limit is only ever raised, never lowered below what the game already uses.
                if (g != null && Plugin.KeepImages.Value && g.maxDrawnMapIcons < Plugin.MaxImages.Value)
                {
                    if (!toldLimit)
                    {
                        toldLimit = true;
                        Plugin.L.LogInfo($"[MAP] game keeps {g.maxDrawnMapIcons} buildings drawn, raised to {Plugin.MaxImages.Value}");
                    }
                    g.maxDrawnMapIcons = Plugin.MaxImages.Value;
                }
            }
            catch (System.Exception ex) { Plugin.L.LogWarning($"[MAP] drawn limit: {ex.Message}"); }
        }
        static bool toldLimit;

        [HarmonyPatch(typeof(MapAddressButtonController), nameof(MapAddressButtonController.GenerateMapImage))]
        [HarmonyPrefix]
        static bool GenPre(MapAddressButtonController __instance)
        {
            reused = false;
            try
            {
                // A building is reused only when it is known here and still has its texture and
                // sprite; otherwise it is drawn in full.
                if (Plugin.KeepImages.Value && loaded.ContainsKey(__instance.Pointer)
                    && __instance.tex != null && __instance.generatedImage != null && __instance.generatedImage.sprite != null)
                {
                    // A pending rebuild means new information, so the game draws it again and it
                    // is only counted.
                    if (__instance.rebuildImage) { Rebuilt++; }
                    else
                    {
                        // Already drawn and nothing changed: show it again.
                        __instance.generatedImage.enabled = true;
                        if (!__instance.generatedImage.gameObject.activeSelf)
                            __instance.generatedImage.gameObject.SetActive(true);
                        reused = true;
                        Reused++;
                        return false;
                    }
                }
            }
            catch { }
            // The stopwatch is started only for real draws; GenPost adds its elapsed time.
            Plugin.Sw.Restart();
            return true;
        }

        [HarmonyPatch(typeof(MapAddressButtonController), nameof(MapAddressButtonController.GenerateMapImage))]
        [HarmonyPostfix]
        static void GenPost(MapAddressButtonController __instance)
        {
            // The shared flag links this postfix to its prefix; this relies on GenerateMapImage
            // calls never overlapping.
            if (reused) { reused = false; return; }
            // A fresh draw resets any pending requests for the building, so it is counted from
            // zero again.
            loaded[__instance.Pointer] = ++order;
            asks.Remove(__instance.Pointer);
            Plugin.Built++;
            Plugin.BuildMs += Plugin.Sw.Elapsed.TotalMilliseconds;
        }

        [HarmonyPatch(typeof(MapController), nameof(MapController.CloseMap))]
        [HarmonyPostfix]
        static void Close()
        {
            MapOpen = false;
            Plugin.L.LogInfo($"[MAP] drawn so far {Plugin.Built} ({Plugin.BuildMs:0} ms), unloads skipped {Plugin.Kept}, let through {Plugin.Allowed}, kept now {loaded.Count}, most asks in a frame {MaxAsks}, kept pictures shown again {Reused}, redrawn for new information {Rebuilt}");
        }
        static readonly Dictionary<nint, int> asks = new Dictionary<nint, int>();
        static int askFrame = -1;
    }
}
