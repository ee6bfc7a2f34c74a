/*
 * Moves MoreCompany cosmetics from their default bone placement onto anchor transforms inside a
 * replacement model. Bind creates the config entries and must run before Apply or the per-frame
 * placement, since both read them. Apply runs once per loaded prefab and sets up the API's
 * per-bone RotationOffset components. PlaceOnAnchors then runs every late update, gets the model's
 * anchors from a per-model cache and passes them to MoreCompanyBridge. The bridge unparents each
 * spawned cosmetic, remembers its original scale and snaps it to the anchor for its slot. IsFace
 * can send head cosmetics to the face anchor, and optional diagnostics log the results.
 */
using BepInEx.Configuration;
using ModelReplacement;
using ModelReplacement.AvatarBodyUpdater;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RickMortyMod
{
    /// <summary>
    /// Places MoreCompany cosmetics on anchor transforms named Cosmetic_&lt;slot&gt; that are built into the
    /// model prefabs. Without such anchors, ModelReplacementAPI's default placement on the slot's bones is used.
    /// </summary>
    internal static class CosmeticTuning
    {
        /// <summary>
        /// PlaceOne applies this after the anchor rotation, and Diag.Report measures against it.
        /// </summary>
        internal static readonly Quaternion BlenderToUnity = Quaternion.Euler(270, 0, 0);

        // Slot key for face cosmetics. Head cosmetics recognised as face items are moved to this anchor.
        internal const int FaceKey = 100;

        /// <summary>
        /// Comma separated lists read by IsFace; List reparses each of them on every uncached
        /// lookup.
        /// </summary>
        private static ConfigEntry<string> faceKeywords;
        private static ConfigEntry<string> faceIds;
        private static ConfigEntry<string> hatIds;
        /// <summary>
        /// Face decision per cosmetic id exactly as passed in (a case-sensitive key), so each id is
        /// classified and logged once, and config edits made afterwards do not change ids already
        /// decided.
        /// </summary>
        private static readonly Dictionary<string, bool> faceCache = new();

        /// <summary>
        /// Ids treated as face items without needing a keyword match, unless they appear in the
        /// never-face list.
        /// </summary>
        private static readonly HashSet<string> BuiltinFaceIds = new() { "builtin.fancypants" };

        /// <summary>
        /// One cosmetic slot. Name is both the config section suffix and the anchor name
        /// Cosmetic_&lt;Name&gt;, MoreCompanyType is the cosmetic type number the slot is keyed by,
        /// and Apply tries Bones in order.
        /// </summary>
        private class Slot
        {
            public string Name;
            public int MoreCompanyType;
            public HumanBodyBones[] Bones;
            public ConfigEntry<bool> Show;
        }

        /// <summary>
        /// No slot uses type 1, so cosmetics of that type never find an anchor and Place hides
        /// them. Face has no bones, so Apply skips it.
        /// </summary>
        private static readonly List<Slot> slots = new()
        {
            new() { Name = "Hat",           MoreCompanyType = 0, Bones = new[] { HumanBodyBones.Head } },
            new() { Name = "Chest",         MoreCompanyType = 2, Bones = new[] { HumanBodyBones.UpperChest, HumanBodyBones.Chest } },
            new() { Name = "RightForearm",  MoreCompanyType = 3, Bones = new[] { HumanBodyBones.RightLowerArm } },
            new() { Name = "Hip",           MoreCompanyType = 4, Bones = new[] { HumanBodyBones.Hips } },
            new() { Name = "LeftShin",      MoreCompanyType = 5, Bones = new[] { HumanBodyBones.LeftLowerLeg } },
            new() { Name = "RightShin",     MoreCompanyType = 6, Bones = new[] { HumanBodyBones.RightLowerLeg } },
            new() { Name = "Face",          MoreCompanyType = FaceKey, Bones = System.Array.Empty<HumanBodyBones>() },
        };

        private static Slot faceSlot;
        private static ConfigEntry<bool> useAnchors;
        internal static ConfigEntry<bool> debugLog;

        /// <summary>
        /// Model instance id, then slot type, then anchor transform; filled by AnchorsFor.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<int, Transform>> anchorCache = new();

        public static void Bind(ConfigFile config)
        {
            debugLog = config.Bind(
                "Debug", "Cosmetic diagnostics", false,
                "Log where each cosmetic is placed ([AnchorDiag]) and dump all cosmetics while emoting ([SceneDump]).");
            useAnchors = config.Bind(
                "Cosmetics", "Use model anchors", true,
                "Place MoreCompany cosmetics on the anchors built into this model. Off = ModelReplacementAPI's default placement.");
            foreach (var s in slots)
                s.Show = config.Bind("Cosmetics." + s.Name, "Show", true,
                    "Show " + s.Name + " cosmetics on this model. (Wrist cosmetics are never shown on model replacements.)");
            // First throws if no slot has FaceKey; the list holds exactly one such slot.
            faceSlot = slots.First(s => s.MoreCompanyType == FaceKey);
            faceKeywords = config.Bind("Cosmetics.Face", "Face keywords", "glasses,goggle,monocle,eye,mask,face,brow,chin,nose,rudolph,mustache,moustache,beard,mouth,teeth,lips,visor",
                "Head cosmetics whose id contains one of these words (comma separated, case-insensitive) go on the model's face anchor instead of the hat anchor. Ids are listed in BepInEx/LogOutput.log ('Loaded cosmetic: ...').");
            faceIds = config.Bind("Cosmetics.Face", "Extra face cosmetic ids", "",
                "Comma separated cosmetic ids that always go on the face anchor (e.g. kirby.pepe).");
            hatIds = config.Bind("Cosmetics.Face", "Never face cosmetic ids", "",
                "Comma separated cosmetic ids that always stay on the hat anchor even if a keyword matches.");
        }

        public static void Apply(GameObject prefab, ConfigFile config)
        {
            // Rereads the config file, so settings edited while the game runs take effect the next
            // time a model is loaded.
            config.Reload();

            var animator = prefab.GetComponentInChildren<Animator>(true);
            if (animator == null || animator.avatar == null)
                return;

            // Maps Unity humanoid bone names such as "Head" to the names of this rig's bone
            // transforms.
            var humanToBone = animator.avatar.humanDescription.human
                .ToDictionary(h => h.humanName, h => h.boneName);
            var transforms = prefab.GetComponentsInChildren<Transform>(true);
            bool hasAnchors = transforms.Any(t => t.name.StartsWith("Cosmetic_"));

            foreach (var slot in slots)
            {
                Transform anchor = null;
                // Takes the first listed bone that the rig maps and the prefab contains; for
                // Chest, UpperChest is preferred and Chest is used only when UpperChest is
                // missing.
                foreach (var bone in slot.Bones)
                    if (humanToBone.TryGetValue(HumanTrait.BoneName[(int)bone], out var boneName)
                        && (anchor = transforms.FirstOrDefault(t => t.name == boneName)) != null)
                        break;
                if (anchor == null)
                    continue;

                // Reuses an existing RotationOffset, so repeated Apply calls on the same prefab
                // don't stack components.
                var offset = anchor.GetComponent<RotationOffset>();
                if (offset == null)
                    offset = anchor.gameObject.AddComponent<RotationOffset>();
                offset.RenderMCC = slot.Show.Value;
                offset.MCCPosition = Vector3.zero;
                // The cosmetic position is zeroed and the cosmetic rotation is set to the inverse
                // of the component's own offset rotation; RenderMCC carries the slot's Show
                // setting.
                offset.MCCRotation = Quaternion.Inverse(offset.offset);
            }

            // hasAnchors only feeds this message; whether anchors are actually used is decided
            // each frame by PlaceOnAnchors and AnchorsFor.
            Plugin.Log.LogInfo("Cosmetics: " + (hasAnchors && useAnchors.Value ? "using model anchors" : "API placement (no anchors)"));
        }

        /// <summary>Called every late update, so cosmetics spawned later are placed too.</summary>
        public static void PlaceOnAnchors(BodyReplacementBase br)
        {
            if (!ModelReplacementAPI.moreCompanyPresent || !useAnchors.Value || br.controller == null)
                return;
            // While a replacement dead body is active, the cosmetics follow it instead of the
            // living model.
            var model = br.replacementDeadBody != null && br.replacementDeadBody.activeInHierarchy
                ? br.replacementDeadBody : br.replacementModel;
            if (model == null)
                return;

            // With no anchors the cosmetics keep the API placement set up in Apply.
            var anchors = AnchorsFor(model);
            if (anchors.Count == 0)
                return;

            MoreCompanyBridge.Place(br, anchors);
        }

        public static void OnRemoved(BodyReplacementBase br)
        {
            // Puts back the scales PlaceOne changed on this player's cosmetics once the
            // replacement goes away.
            if (ModelReplacementAPI.moreCompanyPresent && br.controller != null)
                MoreCompanyBridge.RestoreScales(br.controller.gameObject);
        }

        private static Dictionary<int, Transform> AnchorsFor(GameObject model)
        {
            var id = model.GetInstanceID();
            // A cached set is reused only while none of its transforms has been destroyed (Unity's
            // == null). An empty cached set also passes, so a model without anchors is not
            // rescanned.
            if (anchorCache.TryGetValue(id, out var cached) && cached.Values.All(t => t != null))
                return cached;

            // If several transforms share an anchor name, the first one found in hierarchy order
            // wins.
            var byName = model.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name.StartsWith("Cosmetic_"))
                .GroupBy(t => t.name)
                .ToDictionary(g => g.Key, g => g.First());

            var anchors = new Dictionary<int, Transform>();
            // Hidden slots get no entry, which makes Place deactivate their cosmetics. Show values
            // are read only when the cache entry is built.
            foreach (var slot in slots)
                if (slot.Show.Value && byName.TryGetValue("Cosmetic_" + slot.Name, out var t))
                    anchors[slot.MoreCompanyType] = t;
            anchorCache[id] = anchors;
            return anchors;
        }

        /// <summary>
        /// Splits on commas, then trims and lowercases each item and drops empty ones, so an empty
        /// setting yields an empty set and " , ,x" yields {"x"}.
        /// </summary>
        private static HashSet<string> List(ConfigEntry<string> e) =>
            new(e.Value.Split(',').Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Length > 0));

        internal static bool IsFace(string id)
        {
            if (string.IsNullOrEmpty(id))
                return false;
            if (faceCache.TryGetValue(id, out var cached))
                return cached;
            var lid = id.ToLowerInvariant();
            // The never-face list overrides everything else. Keywords match as substrings, so the
            // id "Cool.EyePatch" lowers to "cool.eyepatch", which contains "eye", and goes to the
            // face anchor.
            bool face = !List(hatIds).Contains(lid)
                && (BuiltinFaceIds.Contains(lid)
                    || List(faceIds).Contains(lid)
                    || List(faceKeywords).Any(k => lid.Contains(k)));
            faceCache[id] = face;
            Plugin.Log.LogInfo($"Cosmetic '{id}': head cosmetic -> {(face ? "FACE" : "hat")} anchor");
            return face;
        }

        /// <summary>
        /// True when Bind has not run, so face cosmetics are then not hidden.
        /// </summary>
        internal static bool FaceShown => faceSlot == null || faceSlot.Show.Value;

        internal static void PlaceOne(Transform cosmetic, Transform anchor, Vector3 baseScale)
        {
            // Position is copied from the anchor, and rotation is the anchor's rotation turned by
            // BlenderToUnity.
            cosmetic.SetPositionAndRotation(anchor.position, anchor.rotation * BlenderToUnity);
            var s = anchor.localScale;
            // The anchor's local scale is applied with Y and Z exchanged, matching the 270° turn
            // about X, which swaps those axes. For example, base (0.5,0.5,0.5) on anchor scale
            // (1,2,3) gives (0.5,1.5,1).
            cosmetic.localScale = Vector3.Scale(baseScale, new Vector3(s.x, s.z, s.y));
        }
    }

    internal static class MoreCompanyBridge
    {
        /// <summary>
        /// Number of scene dumps logged so far; SceneDump stops at four.
        /// </summary>
        private static int dumps;
        private static bool sceneHooked;
        /// <summary>
        /// Maps each cosmetic instance id to its scale before any anchor scaling. It is recorded
        /// the first time Place sees the cosmetic, and entries are never removed.
        /// </summary>
        private static readonly Dictionary<int, Vector3> baseScales = new();

        public static void Place(BodyReplacementBase br, Dictionary<int, Transform> anchors)
        {
            if (CosmeticTuning.debugLog.Value)
                HookSceneDump();
            var vsm = br.viewState;
            // The local player in first person uses the model layer, and everyone else, including
            // the local player in third person, uses the visible layer. Without a view state,
            // layer 0 is used.
            bool local = vsm != null && vsm.localPlayer && vsm.GetViewState() != ViewState.ThirdPerson;
            int visibleLayer = vsm == null ? 0 : local ? vsm.ModelLayer : vsm.VisibleLayer;
            bool shown = (vsm != null && vsm.localPlayer) || MoreCompany.MainClass.cosmeticsSyncOther.Value;

            foreach (var application in br.controller.GetComponentsInChildren<MoreCompany.Cosmetics.CosmeticApplication>(true))
                foreach (var cosmetic in application.spawnedCosmetics)
                {
                    if (cosmetic == null)
                        continue;
                    int type = (int)cosmetic.cosmeticType;
                    // A face-classified head cosmetic gets type -1 (no anchor, so hidden) when the
                    // face slot is off. Otherwise it moves to the face anchor if one exists, or
                    // stays on the hat anchor.
                    if (type == 0 && CosmeticTuning.IsFace(cosmetic.cosmeticId))
                    {
                        if (!CosmeticTuning.FaceShown)
                            type = -1;
                        else if (anchors.ContainsKey(CosmeticTuning.FaceKey))
                            type = CosmeticTuning.FaceKey;
                    }
                    // A type with no anchor, whether its slot is hidden or the model lacks it, is
                    // deactivated rather than left at the API's spot.
                    if (!anchors.TryGetValue(type, out var anchor))
                    {
                        if (cosmetic.gameObject.activeSelf)
                            cosmetic.gameObject.SetActive(false);
                        continue;
                    }

                    var t = cosmetic.transform;
                    // Unparenting while keeping the world pose lets the cosmetic be placed in
                    // world space without its old parent moving or scaling it.
                    if (t.parent != null)
                        t.SetParent(null, true);

                    int id = cosmetic.GetInstanceID();
                    // Captured only once, before PlaceOne ever rescales the cosmetic, so calling
                    // Place every frame never compounds the anchor scale.
                    if (!baseScales.TryGetValue(id, out var baseScale))
                        baseScales[id] = baseScale = t.localScale;

                    // Other players' cosmetics follow MoreCompany's setting for syncing them; the
                    // local player's own are always shown.
                    if (cosmetic.gameObject.activeSelf != shown)
                        cosmetic.gameObject.SetActive(shown);

                    // Match the whole subtree, or child renderers stay in the old layer.
                    if (cosmetic.gameObject.layer != visibleLayer)
                        SetLayer(t, visibleLayer);

                    // Position before anchor placement, kept for the diagnostics comparison.
                    var apiPos = t.position;
                    CosmeticTuning.PlaceOne(t, anchor, baseScale);
                    if (CosmeticTuning.debugLog.Value)
                        Diag.Track(t, cosmetic.cosmeticId, cosmetic.cosmeticType.ToString(), anchor, apiPos, baseScale);
                }
        }

        private static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            foreach (Transform child in t)
                SetLayer(child, layer);
        }

        public static void HookSceneDump()
        {
            if (sceneHooked)
                return;
            sceneHooked = true;
            // Registered once and never removed; SceneDump limits itself.
            Application.onBeforeRender += SceneDump;
        }

        private static string PathOf(Transform t)
        {
            var parts = new List<string>();
            // Walks up at most five levels, so a cosmetic named Hat under Root yields "Hat<Root".
            for (int i = 0; t != null && i < 5; i++, t = t.parent)
                parts.Add(t.name);
            return string.Join("<", parts);
        }

        /// <summary>
        /// Starts far in the past, so the 180-frame gap doesn't hold back the first dump.
        /// </summary>
        private static int lastDumpFrame = -100000;

        private static void SceneDump()
        {
            // At most four dumps, 180 frames apart, and only while the emote camera exists.
            if (dumps >= 4 || Time.frameCount - lastDumpFrame < 180)
                return;
            var cameras = Camera.allCameras;
            if (!cameras.Any(c => c.name == "EmoteCamera"))
                return;
            dumps++;
            lastDumpFrame = Time.frameCount;
            var log = Plugin.Log;
            log.LogInfo($"[SceneDump {dumps}] cameras: " + string.Join(" | ",
                cameras.Select(c => $"{c.name} mask=0x{c.cullingMask:X} at {c.transform.position:F2}")));
            foreach (var c in Object.FindObjectsOfType<MoreCompany.Cosmetics.CosmeticInstance>(true))
            {
                var renderers = c.GetComponentsInChildren<Renderer>(true);
                int layer = c.gameObject.layer;
                // Names the cameras whose culling mask includes the cosmetic's layer.
                var seen = cameras.Where(cam => (cam.cullingMask & (1 << layer)) != 0).Select(cam => cam.name);
                log.LogInfo($"[SceneDump {dumps}] {c.cosmeticType} '{c.cosmeticId}' id={c.GetInstanceID()} active={c.gameObject.activeInHierarchy} " +
                    $"layer={layer} renderers={renderers.Count(r => r.enabled)}/{renderers.Length} pos={c.transform.position:F3} " +
                    $"tracked={baseScales.ContainsKey(c.GetInstanceID())} path={PathOf(c.transform)} seenBy=[{string.Join(",", seen)}]");
            }
        }

        public static void RestoreScales(GameObject player)
        {
            foreach (var application in player.GetComponentsInChildren<MoreCompany.Cosmetics.CosmeticApplication>(true))
                foreach (var cosmetic in application.spawnedCosmetics)
                    if (cosmetic != null && baseScales.TryGetValue(cosmetic.GetInstanceID(), out var baseScale)
                        && cosmetic.transform.parent == null)
                    {
                        cosmetic.transform.localScale = baseScale;
                    }
        }

        /// <summary>Logs, once per cosmetic, where it was rendered compared with its anchor.</summary>
        private static class Diag
        {
            private class Entry
            {
                public Transform T;
                public Transform Anchor;
                public string Name;
                public string Type;
                public Vector3 ApiPos;
                public Vector3 BaseScale;
                public int Frame;
            }

            /// <summary>
            /// Cosmetics waiting to be reported, keyed by transform id. done holds ids already
            /// reported, so each cosmetic is logged at most once.
            /// </summary>
            private static readonly Dictionary<int, Entry> tracked = new();
            private static readonly HashSet<int> done = new();
            private static bool hooked;

            public static void Track(Transform t, string name, string type, Transform anchor, Vector3 apiPos, Vector3 baseScale)
            {
                int id = t.GetInstanceID();
                if (done.Contains(id))
                    return;
                // Frame is set only on first tracking, so the wait counts from first placement
                // while anchor, position and scale keep updating.
                if (!tracked.TryGetValue(id, out var e))
                    tracked[id] = e = new Entry { T = t, Name = name, Type = type, Frame = Time.frameCount };
                e.Anchor = anchor;
                e.ApiPos = apiPos;
                e.BaseScale = baseScale;
                if (!hooked)
                {
                    Application.onBeforeRender += Report;
                    hooked = true;
                }
            }

            private static void Report()
            {
                // Iterates over a copy so entries can be removed inside the loop.
                foreach (var kv in tracked.ToList())
                {
                    var e = kv.Value;
                    // Entries whose cosmetic or anchor has been destroyed are dropped without a
                    // report and are not marked done.
                    if (e.T == null || e.Anchor == null)
                    {
                        tracked.Remove(kv.Key);
                        continue;
                    }
                    // Waits 120 frames after first tracking, so the report shows the placement
                    // after it has had time to settle.
                    if (Time.frameCount - e.Frame < 120)
                        continue;
                    Plugin.Log.LogInfo($"[AnchorDiag] {e.Type} '{e.Name}': rendered at {e.T.position:F3}, anchor {e.Anchor.name} at " +
                        $"{e.Anchor.position:F3} (off by {Vector3.Distance(e.T.position, e.Anchor.position):F3} m), API-only spot " +
                        $"{e.ApiPos:F3} (anchor moved it {Vector3.Distance(e.ApiPos, e.Anchor.position):F3} m); scale {e.T.lossyScale:F3} " +
                        $"= base {e.BaseScale:F3} x anchor local {e.Anchor.localScale:F3}; rot diff to anchor " +
                        $"{Quaternion.Angle(e.T.rotation, e.Anchor.rotation * CosmeticTuning.BlenderToUnity):F1} deg; " +
                        $"active={e.T.gameObject.activeInHierarchy} layer={e.T.gameObject.layer}");
                    tracked.Remove(kv.Key);
                    done.Add(kv.Key);
                }
            }
        }
    }
}
