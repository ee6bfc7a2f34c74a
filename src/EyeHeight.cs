using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;
using UnityEngine.Rendering;

namespace RickMortyMod
{
    // Puts the local player's first-person camera at the eye height of the worn model. The model's
    // "Eye_View" anchor gives the eye height above the player's feet. The camera container, the visor
    // target point and the view model (or the game's arms) are lifted or lowered by the same smoothed
    // shift. Held items are placed at the view model's hands. Restore undoes every change.
    internal sealed class EyeHeight
    {
        /// <summary>
        /// Shared by every instance. Both stay null until Bind runs, and Update then treats the
        /// feature as off.
        /// </summary>
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> diag;

        public static void Bind(ConfigFile config)
        {
            diag = config.Bind("Debug", "Eye height diagnostics", false,
                "Log the first-person camera height ([EyeDiag], every 0.5 s) and whether the held item was moved to the first-person hands ([EyeItem], every 2 s).");
            enabled = config.Bind("Camera", "First person at model eye height", true,
                "Move your first-person camera up/down to the eyes of the model you wear (smaller models see from lower down). Only your own view changes. Note: grabbing/using things is aimed from the camera, so high shelves and buttons are a bit harder to reach on short models.");
        }

        private readonly BodyReplacementBase body;
        private readonly Transform eye;      // the model's Eye_View anchor
        /// <summary>
        /// Invariant: written is the value this class last wrote. If the live value differs,
        /// another writer has moved the container, and baseLocal is read again instead of being
        /// trusted.
        /// </summary>
        private Transform container;          // the camera container we last lifted (plus its written value)
        private Vector3 baseLocal;
        private Vector3 written;
        private float shift;                  // eye height above the vanilla eyes
        private Transform arms;               // the arms we lifted, if the mod has no view model
        private Vector3 armsWritten;
        private float armsShift;
        private Transform vm;                 // the first person view model we moved
        private Vector3 vmWritten;
        private float vmShift;
        private Transform visor;              // the visor target point we lifted with the view
        private Vector3 visorBase;
        private Vector3 visorWritten;
        private bool active;
        private bool logged;
        private float logAt;
        private float eyeDiagAt;

        // While the ship lever is being pulled the camera stays at its vanilla height. The lever is
        // looked up at most every 2 s.
        private static StartMatchLever lever;
        /// <summary>
        /// Once found, the lever stays cached. While it is null, FindObjectOfType runs at most once
        /// every 2 s.
        /// </summary>
        private static float leverLookAt;
        private static bool PullingShipLever(PlayerControllerB pc)
        {
            // This check comes first so the scene search only runs during a special interact
            // animation.
            if (!pc.inSpecialInteractAnimation || pc.currentTriggerInAnimationWith == null) return false;
            if (lever == null && Time.time >= leverLookAt)
            {
                leverLookAt = Time.time + 2f;
                lever = Object.FindObjectOfType<StartMatchLever>();
            }
            return lever != null && pc.currentTriggerInAnimationWith == lever.triggerScript;
        }

        /// <summary>
        /// This is the instance that Update touched last. Only it serves the static patches.
        /// </summary>
        private static EyeHeight current;
        /// <summary>
        /// An Eye_View anchor lower than this above the feet is clamped to 0.25 m.
        /// </summary>
        private const float MinEyeHeight = 0.25f;

        internal static void ApplyNowFor(PlayerControllerB pc)
        {
            EyeHeight h = current;
            if (h != null && h.active && h.body != null && h.body.controller == pc) h.ApplyNow();
        }

        // True while this plugin has moved the first-person camera of the given player noticeably.
        internal static bool IsShifting(PlayerControllerB pc)
        {
            EyeHeight h = current;
            // Shifts of 1 cm or less count as no shift.
            return h != null && h.active && h.body != null && h.body.controller == pc && Mathf.Abs(h.shift) > 0.01f;
        }

        // Re-applies the current shift if something else has written the container or the visor since
        // the last write; called before the player controller's own methods use the camera.
        private void ApplyNow()
        {
            Transform t = container;
            if (t == null) return;
            // Unity's Vector3 equality allows tiny float differences, so rounding from our own
            // write does not count as a foreign write.
            if (t.localPosition != written)
            {
                baseLocal = t.localPosition;
                // The upward shift is given in world metres and converted into the parent's local
                // space. With a parent scaled 2x, a 0.4 m shift becomes a local offset of 0.2.
                t.localPosition = baseLocal + (t.parent != null
                    ? t.parent.InverseTransformVector(Vector3.up * shift) : Vector3.up * shift);
                written = t.localPosition;
            }
            if (visor != null && visor.localPosition != visorWritten)
            {
                visorBase = visor.localPosition;
                visor.localPosition = visorBase + (visor.parent != null
                    ? visor.parent.InverseTransformVector(Vector3.up * shift) : Vector3.up * shift);
                visorWritten = visor.localPosition;
            }
        }

        /// <summary>
        /// NaN means nothing has been smoothed yet, so the first active frame jumps straight to the
        /// target.
        /// </summary>
        private float rel = float.NaN;
        private Transform[] armBones;
        private Transform armL, armR;
        private float diagAt;

        // Held items are placed when the render pipeline begins rendering, after every Update and
        // LateUpdate of the frame.
        public EyeHeight(BodyReplacementBase body, GameObject model)
        {
            this.body = body;
            // The render callback is subscribed once for all instances. Instances leave the list
            // only through PlaceHeldItems.
            all.Add(this);
            if (!subscribed)
            {
                RenderPipelineManager.beginContextRendering += PlaceHeldItems;
                subscribed = true;
            }
            // Takes the first transform named "Eye_View", including inactive ones.
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                if (t.name == "Eye_View") { eye = t; break; }
            if (eye == null)
                Plugin.Log.LogWarning($"{model.name}: no Eye_View anchor, first-person camera height unchanged");
        }

        public void Update()
        {
            PlayerControllerB pc = body.controller;
            if (enabled == null || !enabled.Value || eye == null || pc == null || pc.isPlayerDead || GameNetworkManager.Instance == null ||
                pc != GameNetworkManager.Instance.localPlayerController || pc.cameraContainerTransform == null ||
                pc.gameplayCamera == null)
            {
                Restore();
                return;
            }
            Transform t = pc.cameraContainerTransform;
            // The baseline is read again on activation, when the container changes, or when
            // someone else has written it since our last write.
            if (!active || t != container || t.localPosition != written)
            {
                container = t;
                baseLocal = t.localPosition;
            }
            active = true;
            current = this;

            // Undo our previous shift to measure where the vanilla eyes are now.
            t.localPosition = baseLocal;
            // This must run after the reset above, so cam is the vanilla camera height for this
            // frame.
            float cam = pc.gameplayCamera.transform.position.y;
            float feet = pc.transform.position.y;
            float modeled = Mathf.Max(eye.position.y - feet, MinEyeHeight);

            // In the terminal or while pulling the ship lever, keep the vanilla camera height.
            if (pc.inTerminalMenu || PullingShipLever(pc)) modeled = cam - feet;
            float dt = Time.deltaTime;
            // Frame-rate independent exponential smoothing with a 0.08 s time constant. At dt
            // 0.016 s, each frame covers 1 - e^-0.2 ≈ 18% of the remaining gap, and about 63% is
            // covered after 0.08 s.
            rel = float.IsNaN(rel) ? modeled : Mathf.Lerp(rel, modeled, 1f - Mathf.Exp(-dt / 0.08f));
            // This is the world-space distance from the vanilla camera to the smoothed eye height.
            // With feet 0, vanilla camera 2.0 and rel 1.2, the shift is -0.8.
            shift = feet + rel - cam;
            if (diag != null && diag.Value && Time.time >= eyeDiagAt)
            {
                eyeDiagAt = Time.time + 0.5f;
                Plugin.Log.LogInfo($"[EyeDiag] {body.replacementModel?.name}: crouch={pc.isCrouching} eye={eye.position.y - feet:F3} camera={rel:F3} vanillaCamera={cam - feet:F3} shift={shift:+0.000;-0.000} (m above the player's feet)");
                SkinnedMeshRenderer[] mr = body.replacementModel != null ? body.replacementModel.GetComponentsInChildren<SkinnedMeshRenderer>() : new SkinnedMeshRenderer[0];
                if (mr.Length > 0)
                {
                    float lo = mr.Min(r => r.bounds.min.y) - feet;
                    float hi = mr.Max(r => r.bounds.max.y) - feet;
                    Plugin.Log.LogInfo($"[SizeDiag] {body.replacementModel.name}: mesh from {lo:F3} to {hi:F3} m above the feet (height {hi - lo:F3}), eye {eye.position.y - feet:F3}, "
                        + $"root scale {body.replacementModel.transform.lossyScale.y:F4}, vanilla camera {cam - feet:F3} (player height ~ vanilla camera / 0.882)");
                }
            }
            t.localPosition = baseLocal + (t.parent != null
                ? t.parent.InverseTransformVector(Vector3.up * shift) : Vector3.up * shift);
            written = t.localPosition;

            Transform vr = pc.localVisorTargetPoint;
            if (vr != null)
            {
                // The visor baseline is taken again for a new visor, or if the visor was moved
                // elsewhere since our last write.
                if (vr != visor || vr.localPosition != visorWritten) { visor = vr; visorBase = vr.localPosition; }
                vr.localPosition = visorBase + (vr.parent != null
                    ? vr.parent.InverseTransformVector(Vector3.up * shift) : Vector3.up * shift);
                visorWritten = vr.localPosition;
            }

            Transform g = body.replacementViewModel != null ? body.replacementViewModel.transform : null;
            if (g != null)
            {
                // With a view model present, any earlier lift of the game's arms is undone, so the
                // two never both carry the shift.
                RestoreArms();
                // Take back the last lift first if nothing else has moved the view model since.
                Vector3 cur = g.position;
                // Works in world space, so the shift is added directly with no parent conversion.
                Vector3 unlifted = g == vm && cur == vmWritten ? cur - Vector3.up * vmShift : cur;
                g.position = unlifted + Vector3.up * shift;
                vm = g;
                vmWritten = g.position;
                vmShift = shift;
            }
            else
            {
                Transform a = pc.localArmsTransform;
                // When the game reports the arms already match the camera, they are not lifted,
                // and any earlier lift is taken back.
                if (a != null && !pc.localArmsMatchCamera)
                {
                    // Take back the last lift first if nothing else has moved the arms since.
                    Vector3 cur = a.position;
                    Vector3 unlifted = a == arms && cur == armsWritten ? cur - Vector3.up * armsShift : cur;
                    a.position = unlifted + Vector3.up * shift;
                    arms = a;
                    armsWritten = a.position;
                    armsShift = shift;
                }
                else
                {
                    RestoreArms();
                }
            }

            if (!logged)
            {
                // Give the mod's own animator a moment to initialise before reporting what was moved.
                if (logAt == 0f) { logAt = Time.time + 2f; }
                else if (Time.time >= logAt)
                {
                    logged = true;
                    Plugin.Log.LogInfo($"Eye height ({body.replacementModel?.name}): first-person camera moved {shift:+0.00;-0.00} m to the model's eyes; arms moved with it: {(vm != null ? "view model" : arms != null ? "game arms" : "NONE")}, visor: {(visor != null ? "yes" : "NONE")}");
                }
            }
        }

        // Once per frame, for every instance, move a held item from the game's first-person hands to
        // the view model's hands.
        private static readonly List<EyeHeight> all = new List<EyeHeight>();
        private static bool subscribed;
        /// <summary>
        /// Runs each time the pipeline begins rendering. Placement is computed from the current
        /// holder and bones, so running it again in the same frame gives the same result.
        /// </summary>
        private static void PlaceHeldItems(ScriptableRenderContext ctx, List<Camera> cams)
        {
            // Iterates backwards so that RemoveAt does not skip the next entry.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                EyeHeight h = all[i];
                // Unity's null check is also true for a destroyed body, so instances of removed
                // models drop out here.
                if (h == null || h.body == null) { all.RemoveAt(i); continue; }
                try { h.PlaceHeldItem(); }
                catch (System.Exception e) { Plugin.Log.LogError($"EyeHeight held item: {e}"); all.RemoveAt(i); }
            }
        }

        private void PlaceHeldItem()
        {
            // A null skip means the item is placed. The reason text only feeds the diagnostic log.
            string skip = null;
            PlayerControllerB pc = body.controller;
            GrabbableObject item = pc != null ? pc.currentlyHeldObjectServer : null;
            if (!active) skip = "camera shift not active";
            else if (vm == null) skip = "no view model";
            else if (!body.isActiveAndEnabled) skip = "body disabled";
            else if (item == null || item.itemProperties == null || item.parentObject == null) skip = "no held item";
            else if (item.parentObject == pc.serverItemHolder) skip = "item on serverItemHolder (third person / emote)";
            else if (body.viewState == null || body.viewState.GetViewState() != ViewState.FirstPerson) skip = "not first person";
            Vector3 before = item != null ? item.transform.position : Vector3.zero;
            Vector3 offset = Vector3.zero;
            if (skip == null)
            {
                // Arm bones are cached and searched again only while either hand is missing.
                if (armBones == null || armL == null || armR == null)
                {
                    armBones = pc.thisPlayerModelArms != null ? pc.thisPlayerModelArms.bones : new Transform[0];
                    armL = armBones.FirstOrDefault(t => t != null && t.name == "hand.L");
                    armR = armBones.FirstOrDefault(t => t != null && t.name == "hand.R");
                }
                Animator an = vm.GetComponentInChildren<Animator>();
                Transform lh = an != null && an.isHuman ? an.GetBoneTransform(HumanBodyBones.LeftHand) : null;
                Transform rh = an != null && an.isHuman ? an.GetBoneTransform(HumanBodyBones.RightHand) : null;
                if (armL == null || armR == null || lh == null || rh == null) skip = "hand bones missing";
                else
                {
                    // Two-handed items follow the middle of both hands, others the right hand.
                    offset = item.itemProperties.twoHandedAnimation
                        ? (lh.position - armL.position + (rh.position - armR.position)) / 2
                        : rh.position - armR.position;
                    Transform holder = item.parentObject;
                    // Rebuilds the game's hold position (holder plus rotated positionOffset) and
                    // adds the hand offset. Rotation is left as it is.
                    item.transform.position = holder.position + holder.rotation * item.itemProperties.positionOffset + offset;
                }
            }
            if (diag != null && diag.Value && Time.time >= diagAt && item != null)
            {
                diagAt = Time.time + 2f;
                Plugin.Log.LogInfo($"[EyeItem] {item.itemProperties.itemName}: {skip ?? "placed"}; holder {item.parentObject?.name}; moved {(item.transform.position - before).magnitude:F3} m; hand offset {offset}");
            }
        }

        private void RestoreArms()
        {
            // A lift is taken back only if the arms are still where we put them. Otherwise another
            // writer owns the position.
            if (arms != null && arms.position == armsWritten) arms.position -= Vector3.up * armsShift;
            arms = null;
            armsShift = 0f;
        }

        public void Restore()
        {
            if (current == this) current = null;
            RestoreArms();
            if (visor != null && visor.localPosition == visorWritten) visor.localPosition = visorBase;
            visor = null;
            if (vm != null && vm.position == vmWritten) vm.position -= Vector3.up * vmShift;
            vm = null;
            vmShift = 0f;
            // The visor, view model and arms are undone even when inactive. The container is only
            // touched if it was shifted.
            if (!active) return;
            if (container != null && container.localPosition == written) container.localPosition = baseLocal;
            active = false;
            shift = 0f;
            // The next activation starts unsmoothed, from the model's current eye height.
            rel = float.NaN;
        }
    }

    // Re-applies the camera shift before the player controller's input handlers, grabbing, hover
    // tips, Update and LateUpdate use the camera.
    [HarmonyPatch]
    internal static class EyeHeightPatches
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Only methods declared on PlayerControllerB are patched. Names ending in "_performed"
            // are its input-action callbacks.
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(PlayerControllerB)))
            {
                if (m.Name.EndsWith("_performed") || m.Name == "BeginGrabObject" || m.Name == "SetHoverTipAndCurrentInteractTrigger" ||
                    m.Name == "Update" || m.Name == "LateUpdate")
                    yield return m;
            }
        }

        private static void Prefix(PlayerControllerB __instance)
        {
            // This does nothing unless an active instance belongs to this player.
            EyeHeight.ApplyNowFor(__instance);
        }
    }

    // While the camera is shifted, a drop without a given start position starts 0.15 m above the
    // item's hold point.
    [HarmonyPatch(typeof(GrabbableObject), "GetItemFloorPosition")]
    internal static class EyeHeightDropPatch
    {
        private static void Prefix(GrabbableObject __instance, ref Vector3 startPosition)
        {
            // A zero start position is taken to mean no start position was given.
            if (startPosition != Vector3.zero || __instance == null || __instance.parentObject == null || __instance.itemProperties == null) return;
            PlayerControllerB pc = __instance.playerHeldBy;
            if (pc == null || !EyeHeight.IsShifting(pc)) return;
            Transform holder = __instance.parentObject;
            // Drops start 0.15 m above the item's hold point, so they begin from the hand rather
            // than from the shifted camera.
            startPosition = holder.position + holder.rotation * __instance.itemProperties.positionOffset + Vector3.up * 0.15f;
        }
    }
}
