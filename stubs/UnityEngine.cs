// Stand-in for the Unity engine (UnityEngine with .AI, .InputSystem and .UI, and TextMeshPro): a
// host program, not rebuilt here. Game objects, components and their hierarchy are kept as plain
// lists; there is no rendering, physics or navmesh.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        // A copy of the object with its components, as the last child of parent.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name);
            copy.SetActive(original.activeSelf);
            foreach (var component in original.Components)
            {
                var clone = (Component)component.MemberwiseClone();
                if (clone is Transform t) t.children = new List<Transform>();
                copy.Attach(clone);
            }
            copy.transform.SetParent(parent);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        public GameObject(string name = "") { this.name = name; Attach(new Transform()); }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
        public T AddComponent<T>() where T : Component, new() => Attach(new T());

        internal T Attach<T>(T component) where T : Component
        {
            // A RectTransform takes the place of the plain Transform, as in Unity.
            if (component is Transform t)
            {
                Components.Remove(transform);
                transform = t;
            }
            component.gameObject = this;
            Components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        // Self first, then up the parents.
        public T GetComponentInParent<T>() where T : Component
            => GetComponent<T>() ?? transform.parent?.GetComponentInParent<T>();

        // Self first, then down the children.
        public T GetComponentInChildren<T>() where T : Component
            => GetComponent<T>() ?? transform.children.Select(c => c.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal List<Transform> children = new();
        public Vector3 position { get; set; }
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public int GetSiblingIndex() => parent?.children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            parent.children.Remove(this);
            parent.children.Insert(System.Math.Min(index, parent.children.Count), this);
        }
    }

    public class RectTransform : Transform { }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b)
            => (float)System.Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    // Advanced by the loader's frames.
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // All ground is walkable here, so every point is its own nearest navmesh point.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public int areaMask = NavMesh.AllAreas;
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; } = new();
        public KeyControl f9Key { get; } = new();
    }

    // The host presses a key for one frame; the loader lets it go after the frame.
    public class KeyControl
    {
        public bool wasPressedThisFrame { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour { }
}

namespace Il2CppTMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text;
    }
}
