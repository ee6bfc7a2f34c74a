using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace RickMortyMod
{
    // Puts items held on the server item holder (third person, emotes) on the worn model's "Item_Hold"
    // anchor, after the game has placed them at the holder for the frame. Items in the first-person
    // hands are left to EyeHeight.
    [HarmonyPatch(typeof(GrabbableObject), "LateUpdate")]
    internal static class ItemAnchors
    {
        /// <summary>
        /// One entry per body. Entries whose body was destroyed drop out in Postfix.
        /// </summary>
        private static readonly List<(BodyReplacementBase Body, Transform Anchor)> all = new();

        public static void Register(BodyReplacementBase body, GameObject model)
        {
            // Takes the first transform named "Item_Hold", including inactive ones.
            Transform anchor = null;
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                if (t.name == "Item_Hold") { anchor = t; break; }
            if (anchor == null)
            {
                Plugin.Log.LogWarning($"{model.name}: no Item_Hold anchor, held items unchanged");
                return;
            }
            // A body registered again replaces its entry.
            all.RemoveAll(e => e.Body == body);
            all.Add((body, anchor));
        }

        private static void Postfix(GrabbableObject __instance)
        {
            PlayerControllerB pc = __instance.playerHeldBy;
            if (pc == null || __instance.itemProperties == null || __instance.parentObject == null ||
                __instance.parentObject != pc.serverItemHolder) return;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var (body, anchor) = all[i];
                // Unity's null check is also true for a destroyed body, so removed models drop out.
                if (body == null) { all.RemoveAt(i); continue; }
                if (body.controller != pc || anchor == null) continue;
                Transform t = __instance.transform;
                t.rotation = anchor.rotation * Quaternion.Euler(__instance.itemProperties.rotationOffset);
                t.position = anchor.position + anchor.rotation * __instance.itemProperties.positionOffset;
            }
        }
    }
}
