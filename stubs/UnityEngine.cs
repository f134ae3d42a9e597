// Stand-in for the Unity engine (UnityEngine.dll): objects, components, awake and destroy messages, PNG sizes and
// a fixed-step clock, kept plain. It renders nothing and has no scenes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        internal bool destroyed;
        public string name { get; set; }

        public static implicit operator bool(Object o) => (object)o != null && !o.destroyed;

        public static void DontDestroyOnLoad(Object target) { }

        // copies each component of the original, as the engine does; the copy wakes when it is active
        public static GameObject Instantiate(GameObject original) {
            var copy = new GameObject(original.name + "(Clone)");
            copy.components.Clear();
            // MemberwiseClone shares any list or array a component holds with the original's
            // component, where Unity copies serialized fields into the clone.
            foreach (var component in original.components) copy.Attach(component.Copy());
            copy.SetActive(original.activeSelf);
            return copy;
        }

        /// <summary>
        /// Destruction takes effect at once and OnDestroy runs during this call; Unity defers it to
        /// the end of the frame.
        /// </summary>
        public static void Destroy(Object target) {
            if (target is GameObject gameObject) {
                foreach (var component in gameObject.components.ToArray()) Destroy(component);
                GameObject.live.Remove(gameObject);
            } else if (target is Component component) {
                component.gameObject.components.Remove(component);
                component.Send("OnDestroy");
            }
            target.destroyed = true;
        }
    }

    public sealed class GameObject : Object {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name) {
            this.name = name;
            Attach(new Transform());
            live.Add(this);
        }

        public Transform transform => GetComponent<Transform>();
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T AddComponent<T>() where T : Component, new() {
            var component = new T();
            Attach(component);
            if (activeSelf) component.Wake();
            return component;
        }

        // as in the engine, an inactive object's components wake when it is first activated
        public void SetActive(bool value) {
            // Only Awake is sent on activation; Unity also sends OnEnable, and OnDisable when
            // deactivating.
            activeSelf = value;
            if (value) foreach (var component in components.ToArray()) component.Wake();
        }

        internal void Attach(Component component) {
            component.gameObject = this;
            components.Add(component);
        }

        internal void Send(string message) {
            foreach (var component in components.ToArray()) component.Send(message);
        }
    }

    public class Component : Object {
        private bool awake;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        internal Component Copy() {
            var copy = (Component)MemberwiseClone();
            copy.awake = false;
            return copy;
        }

        internal void Wake() {
            if (awake) return;
            awake = true;
            Send("Awake");
        }

        internal void Send(string message) {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component {
        public Vector3 position;
        public Transform parent { get; private set; }
        public void SetParent(Transform parent, bool worldPositionStays) => this.parent = parent;
    }

    public class ScriptableObject : Object {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Clamp }
    public enum FilterMode { Bilinear }

    public class Texture2D : Object {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) {
            this.width = width;
            this.height = height;
        }
    }

    public class Sprite : Object {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) {
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public static class ImageConversion {
        // reads the size from a PNG's header chunk; the pixels are not kept, as nothing is drawn
        public static bool LoadImage(Texture2D tex, byte[] data) {
            // Only bytes 1 to 3 of the signature are checked, and JPG data, which Unity also
            // loads, returns false; bytes 16 to 19 of 0 0 1 0 give a width of 256.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public struct Rect {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Vector2 {
        public float x, y;

        public Vector2(float x, float y) {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3 {
        public float x, y, z;

        public Vector3(float x, float y, float z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => default;

        public static float Distance(Vector3 a, Vector3 b) {
            return (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        }
    }

    public struct Color {
        public float r, g, b, a;
        public static Color white => new Color { r = 1f, g = 1f, b = 1f, a = 1f };
    }

    public static class Mathf {
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    }

    public static class Time {
        public static float fixedTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;

        // the host's clock: runs the fixed steps that fit in the given seconds, sending FixedUpdate to live objects
        public static void Advance(float seconds) {
            // Unity has no such call; its own loop moves fixedTime. Steps are rounded, so 0.01 s
            // at 0.02 gives 0.5, which Math.Round takes to 0 steps.
            for (int step = (int)Math.Round(seconds / fixedDeltaTime); step > 0; step--) {
                fixedTime += fixedDeltaTime;
                foreach (var gameObject in GameObject.live.ToArray()) {
                    if (gameObject.activeSelf) gameObject.Send("FixedUpdate");
                }
            }
        }
    }
}

namespace UnityEngine.Networking {
    public static class NetworkServer {
        public static bool active;
    }
}
