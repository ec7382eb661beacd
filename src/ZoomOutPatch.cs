using System;
using HarmonyLib;
using UnityEngine;

namespace SoDMapImprovements
{
    /// <summary>
    /// Lets the map zoom further out: after the map opens, the zoom controller's minimum zoom is
    /// divided by the Plugin.ZoomOut factor (at least 1). The original limit is remembered on the
    /// first open.
    /// </summary>
    [HarmonyPatch]
    internal static class ZoomOutPatch
    {
        private static Vector2 original;
        private static bool have;
        private static bool logged;

        [HarmonyPatch(typeof(MapController), "OpenMap")]
        [HarmonyPostfix]
        private static void Open(MapController __instance)
        {
            try
            {
                ZoomContent zc = __instance.zoomController;
                if (zc == null) return;
                // The limit is captured once, so every open divides the game's limit and not an
                // already reduced one. 0.5 with factor 2 stays 0.25 and never becomes 0.125.
                if (!have) { original = zc.zoomLimit; have = true; }
                // Factors below 1 count as 1, so the zoom-out range never gets narrower than the
                // game's.
                float factor = Mathf.Max(1f, Plugin.ZoomOut.Value);
                // zoomX is the minimum (zoomed out), zoomY the maximum; keep the zoom-in untouched.
                zc.zoomLimit = new Vector2(original.x / factor, original.y);
                if (!logged)
                {
                    logged = true;
                    Plugin.L.LogInfo($"[ZOOM] map zoom limit {original} -> {zc.zoomLimit} (x{factor:0.##} further out)");
                }
            }
            catch (Exception e) { Plugin.L.LogError("[ZOOM] " + e); }
        }
    }
}
