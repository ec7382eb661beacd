using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SoDMapImprovements
{
    // Icon sizes on the map: the place icons of the address buttons are scaled by
    // PlaceScale whenever the game sets them up or updates them, tracked-object markers
    // by TrackedScale where the game adds them, and the player marker by PlayerScale
    // when the map opens.
    [HarmonyPatch]
    internal static class IconPatches
    {
        /// <summary>
        /// Sets an absolute scale rather than multiplying, so Setup and UpdateIcon can both run on
        /// the same button without the icon growing each time.
        /// </summary>
        static void ScalePlace(MapAddressButtonController b)
        {
            try
            {
                Image img = b?.typeIcon;
                if (img == null) return;
                float s = Plugin.PlaceScale.Value;
                img.rectTransform.localScale = new Vector3(s, s, 1f);
                // Only the first three scaled icons are logged, to keep the log short; the counter
                // keeps growing after that.
                if (logged++ < 3)
                    Plugin.L.LogInfo($"[ICONS] place icon '{b.gameLocation?.name}' scaled to {s}");
            }
            catch { }
        }

        [HarmonyPatch(typeof(MapAddressButtonController), nameof(MapAddressButtonController.Setup))]
        [HarmonyPostfix]
        static void Setup(MapAddressButtonController __instance) => ScalePlace(__instance);

        [HarmonyPatch(typeof(MapAddressButtonController), nameof(MapAddressButtonController.UpdateIcon))]
        [HarmonyPostfix]
        static void UpdateIcon(MapAddressButtonController __instance) => ScalePlace(__instance);

        static int logged;

        // Tracked-object markers are sized by the size passed to AddNewTrackedObject.
        [HarmonyPatch(typeof(MapController), nameof(MapController.AddNewTrackedObject))]
        [HarmonyPrefix]
        static void Tracked(ref Vector2 size) => size *= Plugin.TrackedScale.Value;

        // Resizes the player marker when the map opens. The marker is only resized when it
        // still has the base scale of 1 or the scale set here last time; otherwise another
        // mod has sized it, which is logged once and the marker left alone.
        static float lastPlayer = -1f;
        static bool toldOther;

        [HarmonyPatch(typeof(MapController), nameof(MapController.OpenMap))]
        [HarmonyPostfix]
        static void Open(MapController __instance)
        {
            try
            {
                RectTransform pl = __instance.playerCharacterRect;
                float s = Plugin.PlayerScale.Value;
                if (pl == null) return;
                float have = pl.localScale.x;
                // The 0.01 tolerance absorbs float drift; lastPlayer starts at -1, so on the first
                // open only the base scale of 1 counts as ours.
                if (Mathf.Abs(have - 1f) < 0.01f || Mathf.Abs(have - lastPlayer) < 0.01f)
                {
                    pl.localScale = new Vector3(s, s, 1f);
                    // Remembered so that a later change of PlayerScale still counts as this mod's
                    // own scale on the next open.
                    lastPlayer = s;
                }
                else if (!toldOther)
                {
                    toldOther = true;
                    Plugin.L.LogInfo($"[ICONS] player marker already sized {have:0.##} by another mod; left alone");
                }
            }
            catch { }
        }
    }
}
