// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): objects, components, a
// Transform hierarchy, asset bundles and a frame loop (Engine.Run) that the host calls as the
// engine would run frames. Only the members the plug-in, the other stand-ins and the host call.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private int id = ++nextId;
        internal bool destroyed;

        public virtual string name { get; set; }
        public int GetInstanceID() => id;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) =>
            a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Copies the hierarchy with its components; the copy is named "<name>(Clone)".
        public static GameObject Instantiate(GameObject original)
        {
            var copy = Copy(original.transform, null).gameObject;
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static Transform Copy(Transform from, Transform parent)
        {
            var go = new GameObject(from.name) { layer = from.gameObject.layer };
            go.SetActive(from.gameObject.activeSelf);
            var t = go.transform;
            t.SetParent(parent, false);
            (t.localPosition, t.localRotation, t.localScale) = (from.localPosition, from.localRotation, from.localScale);
            foreach (var c in from.gameObject.components.Skip(1))
            {
                // Each component is copied field by field with MemberwiseClone, so references such
                // as SkinnedMeshRenderer.bones still point into the original hierarchy; Unity's
                // Instantiate remaps references inside the copied hierarchy to the copies.
                var clone = (Component)c.MemberwiseClone();
                clone.id = ++nextId;
                go.Add(clone);
            }
            foreach (var child in from.children)
                Copy(child, t);
            return t;
        }

        // Runs OnDestroy of the behaviours, then the object (with its children) compares equal to null.
        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once here, unlike Unity, which destroys the object only
            // at the end of the current frame.
            if (obj == null)
                return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList())
                    Destroy(child.gameObject);
                foreach (var c in go.components.Skip(1).ToList())
                    Destroy(c);
                go.transform.SetParent(null, false);
                go.transform.destroyed = true;
                Engine.live.Remove(go.transform);
            }
            else if (obj is Component c)
            {
                Engine.Call(c, "OnDestroy");
                c.gameObject.components.Remove(c);
                Engine.live.Remove(c);
            }
            obj.destroyed = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object =>
            Engine.live.OfType<T>().Where(c => includeInactive || (c as Component).gameObject.activeInHierarchy).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool active = true;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            Add(new Transform());
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: unlike Unity, activating an object never runs Awake or OnEnable
        /// on its behaviours, so a component added while its object was inactive never gets Awake.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(System.Type type) => Add((Component)System.Activator.CreateInstance(type, true));

        // Awake runs as the component is added.
        internal Component Add(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            Engine.live.Add(c);
            if (activeInHierarchy)
                Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        // In hierarchy order: this object, then each child's subtree.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Subtree(transform, includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

        private static IEnumerable<GameObject> Subtree(Transform t, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy)
                yield break;
            yield return t.gameObject;
            foreach (var child in t.children)
                foreach (var g in Subtree(child, includeInactive))
                    yield return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentTransform;
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 position
        {
            get => parentTransform == null ? localPosition
                : parentTransform.position + parentTransform.rotation * Vector3.Scale(parentTransform.lossyScale, localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformVector(value - parentTransform.position);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 InverseTransformVector(Vector3 v) => Vector3.Divide(Quaternion.Inverse(rotation) * v, lossyScale);

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var (pos, rot, scale) = (position, rotation, lossyScale);
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            if (!worldPositionStays)
                return;
            (position, rotation) = (pos, rot);
            localScale = p == null ? scale : Vector3.Divide(scale, p.lossyScale);
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => !destroyed && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Camera : Behaviour
    {
        public int cullingMask = -1;
        public static Camera[] allCameras => Engine.live.OfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        /// <summary>
        /// A zero-size box at the transform's position, unlike Unity, whose bounds enclose the
        /// rendered mesh.
        /// </summary>
        public Bounds bounds => new Bounds { min = transform.position, max = transform.position };
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones;
    }

    public struct Bounds
    {
        public Vector3 min, max;
    }

    public class Animator : Behaviour
    {
        public Avatar avatar;
        public bool isHuman => avatar != null && avatar.isHuman;

        // The transform that the avatar maps the bone to, found by name below the animator.
        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            var boneName = avatar.humanDescription.human.FirstOrDefault(h => h.humanName == HumanTrait.BoneName[(int)bone]).boneName;
            return GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == boneName);
        }
    }

    public class Avatar : Object
    {
        public HumanDescription humanDescription = new HumanDescription { human = new HumanBone[0] };
        public bool isHuman => humanDescription.human.Length > 0;
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
    }

    public struct HumanBone
    {
        public string humanName, boneName;
    }

    public enum HumanBodyBones { Hips, Chest, UpperChest, Head, RightLowerArm, LeftLowerLeg, RightLowerLeg, LeftHand, RightHand }

    public static class HumanTrait
    {
        public static readonly string[] BoneName = System.Enum.GetNames(typeof(HumanBodyBones));
    }

    // The bundle's own plain format: "prefab <name>" starts a prefab; each line after it is
    // "<path below the prefab> <x> <y> <z> [<human bone>]", a transform at that local position,
    // mapped to that bone of the prefab's humanoid avatar. Lines starting with # are comments.
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, GameObject> prefabs = new();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
                return null;
            var bundle = new AssetBundle();
            Avatar avatar = null;
            GameObject root = null;
            foreach (var line in File.ReadAllLines(path))
            {
                var f = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0 || f[0].StartsWith("#"))
                    continue;
                if (f[0] == "prefab")
                {
                    // Unlike a prefab asset in Unity, this prefab is a live scene object: its
                    // components join Engine.live, so FindObjectsOfType sees them and the frame
                    // loop runs them.
                    root = bundle.prefabs[f[1]] = new GameObject(f[1]);
                    root.AddComponent<Animator>().avatar = avatar = new Avatar();
                    continue;
                }
                var names = f[0].Split('/');
                var parent = names.SkipLast(1).Aggregate(root.transform, (t, n) => t.children.First(c => c.name == n));
                var go = new GameObject(names[^1]);
                go.transform.SetParent(parent, false);
                go.transform.localPosition = new Vector3(Number(f[1]), Number(f[2]), Number(f[3]));
                if (f.Length > 4)
                    avatar.humanDescription.human = avatar.humanDescription.human
                        .Append(new HumanBone { humanName = f[4], boneName = go.name }).ToArray();
            }
            return bundle;
        }

        private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        public T LoadAsset<T>(string name) where T : Object => prefabs.TryGetValue(name, out var g) ? g as T : null;
    }

    public static class Time
    {
        /// <summary>
        /// Fixed at one sixtieth of a second, unlike Unity's measured frame time, so 60 frames of
        /// Engine.Run advance Time.time by exactly one second.
        /// </summary>
        public static float deltaTime = 1f / 60f;
        public static float time;
        public static int frameCount;
    }

    public static class Application
    {
        public static System.Action onBeforeRender;
    }

    // The engine's frame loop, for the host to call: each frame runs Update, then LateUpdate, of the
    // live, active behaviours, then raises Application.onBeforeRender and
    // RenderPipelineManager.beginContextRendering.
    public static class Engine
    {
        internal static readonly List<Component> live = new();
        private static readonly Dictionary<(System.Type, string), MethodInfo> methods = new();

        public static void Run(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                Time.frameCount++;
                Time.time += Time.deltaTime;
                // Unlike Unity, Start and OnEnable are never called; behaviours only get Awake,
                // Update, LateUpdate and OnDestroy.
                foreach (var message in new[] { "Update", "LateUpdate" })
                    foreach (var b in live.OfType<Behaviour>().ToList())
                        if (b.isActiveAndEnabled)
                            Call(b, message);
                Application.onBeforeRender?.Invoke();
                RenderPipelineManager.beginContextRendering?.Invoke(default, Camera.allCameras.ToList());
            }
        }

        internal static void Call(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!methods.TryGetValue(key, out var m))
                methods[key] = m = key.Item1.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
            m?.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static System.Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
    }
}
