using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace SoDMapImprovements
{
    // Stops the game from fading out the tracked marker on the map. Postfix on
    // UpdateTrackedObject: if the marker's CanvasRenderer alpha has dropped below the
    // configured floor alpha, put it back up to that value.
    [HarmonyPatch]
    internal static class TrackedFadePatch
    {
        static int logs;
        static Type crType;
        static System.Reflection.MethodInfo getAlpha, setAlpha;
        static bool failed;

        // One wrapper per marker, keyed by the marker's pointer.
        static readonly Dictionary<IntPtr, object> wrappers = new Dictionary<IntPtr, object>();

        static bool Init()
        {
            // The outcome is cached both ways: after one success later calls skip the assembly
            // scan, and after one failure the warning is never logged again.
            if (crType != null) return true;
            if (failed) return false;
            // GetAlpha/SetAlpha are reached by reflection on the CanvasRenderer wrapper type;
            // building one over the renderer's own handle hands us a callable object.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Only this one assembly is searched. The loop stops at it even if the type is not
                // there.
                if (a.GetName().Name != "UnityEngine.UIModule") continue;
                crType = a.GetType("UnityEngine.CanvasRenderer", false);
                break;
            }
            if (crType != null)
            {
                getAlpha = crType.GetMethod("GetAlpha", Type.EmptyTypes);
                setAlpha = crType.GetMethod("SetAlpha", new[] { typeof(float) });
            }
            if (crType == null || getAlpha == null || setAlpha == null)
            {
                failed = true;
                Plugin.L.LogWarning("[TRACK] CanvasRenderer not found, markers keep the game's fading");
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(MapController), nameof(MapController.UpdateTrackedObject))]
        [HarmonyPostfix]
        static void After(RectTransform mapObj)
        {
            // A failed reflection call is caught here and not passed on to the game's marker
            // update.
            try
            {
                // Values outside 0..1 are clamped, so 1.5 acts as 1. A floor of 0 or less switches
                // the patch off.
                float floor = Mathf.Clamp01(Plugin.OtherFloorAlpha.Value);
                // The floor check comes first, so a disabled patch never triggers the reflection
                // lookup.
                if (floor <= 0f || mapObj == null || !Init()) return;
                object r;
                if (!wrappers.TryGetValue(mapObj.Pointer, out r))
                {
                    var cr = mapObj.GetComponent("CanvasRenderer");
                    if (cr == null) return;
                    r = Activator.CreateInstance(crType, new object[] { cr.Pointer });
                    // Past 400 entries the whole cache is dropped rather than trimmed, so every
                    // marker gets a fresh wrapper on its next update.
                    if (wrappers.Count > 400) wrappers.Clear();
                    wrappers[mapObj.Pointer] = r;
                }
                float a = (float)getAlpha.Invoke(r, null);
                // only a visible marker below the floor alpha is raised
                if (a > 0.01f && a < floor)
                {
                    setAlpha.Invoke(r, new object[] { floor });
                    if (logs++ < 6) Plugin.L.LogInfo($"[TRACK] faded marker '{mapObj.name}' raised from {a:0.00} to {floor:0.00}");
                }
            }
            catch (Exception e)
            {
                // Errors share the same counter as the raise messages, so the two together log at
                // most six lines.
                if (logs++ < 6) Plugin.L.LogError($"[TRACK] {e.Message}");
            }
        }
    }
}
