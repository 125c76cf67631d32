// Stand-in for the Unity engine, UnityEngine.UI and TextMeshPro.
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> All = new();

        public Object() => All.Add(this);

        public virtual string name { get; set; }

        internal bool destroyed;

        /// <summary>
        /// A destroyed object reads as false at once here; Unity destroys it only at the end of the
        /// current frame.
        /// </summary>
        public static implicit operator bool(Object o) => o is not null && !(o is Component c ? c.gameObject : o).destroyed;

        /// <summary>
        /// Only a GameObject can be passed: a component throws on the cast here, while Unity would
        /// remove just that component.
        /// </summary>
        public static void Destroy(Object o) { foreach (Transform t in ((GameObject)o).transform.Tree()) t.gameObject.destroyed = true; }

        public static T FindObjectOfType<T>() where T : Object => All.OfType<T>().FirstOrDefault();

        public static T Instantiate<T>(T original) where T : Component => original.gameObject.Copy().GetComponent<T>();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            this.AddComponent<Transform>();
        }

        public Transform transform => (Transform)this.components[0];
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => this.activeSelf = value;

        public T GetComponent<T>() => this.components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new() => (T)this.Add(new T());

        private Component Add(Component component)
        {
            component.gameObject = this;
            this.components.Add(component);
            component.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        internal GameObject Copy()
        {
            GameObject copy = new(this.name) { activeSelf = this.activeSelf };
            copy.transform.localPosition = this.transform.localPosition;
            foreach (Component component in this.components.Skip(1)) copy.Add(component.Clone());
            foreach (Transform child in this.transform.children) child.gameObject.Copy().transform.SetParent(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => this ? this.gameObject.transform : throw new NullReferenceException();
        public override string name { get => this.gameObject.name; set => this.gameObject.name = value; }

        public T GetComponent<T>() => this.gameObject.GetComponent<T>();

        /// <summary>
        /// The includeInactive flag is ignored, so inactive children are always returned; Unity
        /// skips them when the flag is false.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => this.transform.Tree().SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();

        internal Component Clone() => (Component)this.MemberwiseClone();
    }

    public class MonoBehaviour : Component { }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();

        public Vector3 localPosition { get; set; }

        /// <summary>
        /// The old parent keeps this transform in its list and localPosition is unchanged; Unity
        /// detaches it and by default keeps its world position.
        /// </summary>
        public void SetParent(Transform parent) => parent.children.Add(this);

        public Transform Find(string path) => path.Split('/').Aggregate(this, (found, name) => found?.children.FirstOrDefault(child => child.name == name));

        internal IEnumerable<Transform> Tree() => this.children.SelectMany(child => child.Tree()).Prepend(this);
    }

    public record struct Vector3(float x, float y, float z);

    public class Texture2D : Object { }

    public class Sprite : Object { public Texture2D texture; }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new();

        public void SetTexture(string name, Texture2D value) => this.properties[name] = value;
        public void SetFloat(string name, float value) => this.properties[name] = value;
        public Texture2D GetTexture(string name) => this.properties.GetValueOrDefault(name) as Texture2D;
    }

    public class RuntimeAnimatorController : Object { }

    public class Animator : MonoBehaviour { public RuntimeAnimatorController runtimeAnimatorController; }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float unscaledTime => (float)clock.Elapsed.TotalSeconds;
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour { public Sprite sprite; public Material material; }

    public class Button : MonoBehaviour { public bool interactable = true; }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour { public string text; public TMP_SpriteAsset spriteAsset; }

    public class TMP_SpriteAsset : UnityEngine.Object { public List<TMP_SpriteCharacter> spriteCharacterTable = new(); public List<TMP_SpriteAsset> fallbackSpriteAssets = new(); }

    public class TMP_SpriteCharacter { public string name; }

    public static class TMP_Settings { public static TMP_SpriteAsset defaultSpriteAsset; }
}
