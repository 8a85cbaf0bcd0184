// Stand-in for the Unity engine, which can't be had here. It holds only the members that the
// save-game scripts, the example host and the tests call, and behaves as Unity does where the
// scripts rely on it. The scene is an in-memory list of GameObjects, PlayerPrefs an in-memory
// store, and the host runs frames with Application.RunFrame.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideInInspector = 2
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ExecuteInEditMode : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute
    {
    }

    public class Object
    {
        internal bool m_Destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_Destroyed;
            bool bNull = (object)b == null || b.m_Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return this == (other as Object);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static Object FindObjectOfType(Type type)
        {
            Object[] found = FindObjectsOfType(type);
            return (found.Length > 0) ? found[0] : null;
        }

        // Components of the scene only: prefabs and destroyed objects are not seen.
        public static Object[] FindObjectsOfType(Type type)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject go in GameObject.s_All)
            {
                if (!go.inScene) continue;
                foreach (Component c in go.m_Components)
                {
                    if (type.IsInstanceOfType(c)) found.Add(c);
                }
            }
            return found.ToArray();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if ((object)go == null) go = ((Component)target).gameObject;
            go.m_Kept = true;
        }

        // Takes the object and its children out of the scene at once; a component alone leaves
        // its GameObject.
        public static void Destroy(Object obj)
        {
            Component c = obj as Component;
            if ((object)c != null)
            {
                c.m_Destroyed = true;
                c.gameObject.m_Components.Remove(c);
                return;
            }
            GameObject go = (GameObject)obj;
            if (go.transform.parent != null) go.transform.parent.m_Children.Remove(go.transform);
            DestroyTree(go);
        }

        static void DestroyTree(GameObject go)
        {
            go.m_Destroyed = true;
            GameObject.s_All.Remove(go);
            foreach (Component c in go.m_Components) c.m_Destroyed = true;
            foreach (Transform child in go.transform.m_Children) DestroyTree(child.gameObject);
        }

        // Copies a GameObject with its children and their components' public fields, names the
        // copy's root "X(Clone)", then sends Awake once the whole copy exists.
        public static Object Instantiate(Object original)
        {
            List<Component> added = new List<Component>();
            GameObject copy = Copy((GameObject)original, null, added);
            copy.name = original.name + "(Clone)";
            foreach (Component c in added) Application.Awaken(c);
            return copy;
        }

        static GameObject Copy(GameObject source, Transform parent, List<Component> added)
        {
            GameObject copy = new GameObject();
            copy.name = source.name;
            copy.transform.parent = parent;
            foreach (Component c in source.m_Components)
            {
                if (c is Transform) continue;
                Component cc = (Component)Activator.CreateInstance(c.GetType());
                foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    f.SetValue(cc, f.GetValue(c));
                }
                copy.Attach(cc);
                added.Add(cc);
            }
            foreach (Transform child in source.transform.m_Children) Copy(child.gameObject, copy.transform, added);
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal static List<GameObject> s_All = new List<GameObject>();
        internal List<Component> m_Components = new List<Component>();
        internal bool m_Kept;
        internal bool m_Prefab;
        Transform m_Transform;

        public GameObject()
        {
            name = "New Game Object";
            s_All.Add(this);
            m_Transform = new Transform();
            Attach(m_Transform);
        }

        public Transform transform { get { return m_Transform; } }

        // An object is in the scene unless its root is a prefab.
        internal bool inScene
        {
            get
            {
                Transform root = m_Transform;
                while (root.parent != null) root = root.parent;
                return !root.gameObject.m_Prefab;
            }
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
        }

        // Awake runs inside AddComponent, as in Unity; Start waits for the next frame.
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            Attach(c);
            if (inScene) Application.Awaken(c);
            return c;
        }

        public Component GetComponent(Type type)
        {
            Component[] found = GetComponents(type);
            return (found.Length > 0) ? found[0] : null;
        }

        // In the order the components were added, so the Transform comes first.
        public Component[] GetComponents(Type type)
        {
            return m_Components.FindAll(c => type.IsInstanceOfType(c)).ToArray();
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject.transform; } }
    }

    public class Transform : Component
    {
        internal List<Transform> m_Children = new List<Transform>();
        Transform m_Parent;

        public Transform parent
        {
            get { return m_Parent; }
            set
            {
                if (m_Parent != null) m_Parent.m_Children.Remove(this);
                m_Parent = value;
                if (value != null) value.m_Children.Add(this);
            }
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public static class Application
    {
        public static bool isEditor = false;
        public static bool isPlaying = true;
        public static string loadedLevelName = "";
        public static int loadedLevel;
        // The host's list of levels, as Unity's build settings give them.
        public static string[] levels = new string[0];

        static List<Component> s_PendingStart = new List<Component>();

        // Takes every object not kept by DontDestroyOnLoad out of the scene, then tells the
        // objects that stayed. The host then creates the new level's objects.
        public static void LoadLevel(string name)
        {
            foreach (GameObject go in GameObject.s_All.ToArray())
            {
                if (go.transform.parent == null && !go.m_Kept && !go.m_Prefab) Object.Destroy(go);
            }
            loadedLevelName = name;
            loadedLevel = Array.IndexOf(levels, name);
            Broadcast("OnLevelWasLoaded");
        }

        // One frame: Start for every component added since the last frame, then Update.
        public static void RunFrame()
        {
            while (s_PendingStart.Count > 0)
            {
                List<Component> starting = new List<Component>(s_PendingStart);
                s_PendingStart.Clear();
                foreach (Component c in starting)
                {
                    if (c != null && c.gameObject.inScene) Send(c, "Start");
                }
            }
            Broadcast("Update");
        }

        public static void Quit()
        {
            Broadcast("OnApplicationQuit");
        }

        public static void Pause()
        {
            Broadcast("OnApplicationPause");
        }

        internal static void Awaken(Component c)
        {
            Send(c, "Awake");
            s_PendingStart.Add(c);
        }

        static void Broadcast(string message)
        {
            foreach (Component c in Object.FindObjectsOfType(typeof(Component)))
            {
                if (c != null) Send(c, message);
            }
        }

        // Calls the parameterless method of that name, whatever its visibility.
        static void Send(Component c, string message)
        {
            for (Type t = c.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try
                {
                    m.Invoke(c, null);
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                return;
            }
        }
    }

    public static class Resources
    {
        static Dictionary<string, Object> s_Folder = new Dictionary<string, Object>();

        public static Object Load(string path)
        {
            Object found;
            s_Folder.TryGetValue(path, out found);
            return found;
        }

        // Stand-in only: a new prefab named path, put in the Resources folder and kept outside the
        // scene. Objects parented under it leave the scene too; add their components afterwards,
        // since a prefab gets no Awake or Start.
        public static GameObject NewPrefab(string path)
        {
            GameObject prefab = new GameObject();
            prefab.m_Prefab = true;
            prefab.name = path;
            s_Folder[path] = prefab;
            return prefab;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> s_Store = new Dictionary<string, object>();

        public static void SetInt(string key, int value) { s_Store[key] = value; }
        public static void SetFloat(string key, float value) { s_Store[key] = value; }
        public static void SetString(string key, string value) { s_Store[key] = value; }

        public static int GetInt(string key) { return GetInt(key, 0); }
        public static float GetFloat(string key) { return GetFloat(key, 0f); }
        public static string GetString(string key) { return GetString(key, ""); }

        // A missing key, or one stored as another type, reads as the default.
        public static int GetInt(string key, int defaultValue)
        {
            object value;
            return (s_Store.TryGetValue(key, out value) && value is int) ? (int)value : defaultValue;
        }

        public static float GetFloat(string key, float defaultValue)
        {
            object value;
            return (s_Store.TryGetValue(key, out value) && value is float) ? (float)value : defaultValue;
        }

        public static string GetString(string key, string defaultValue)
        {
            object value;
            return (s_Store.TryGetValue(key, out value) && value is string) ? (string)value : defaultValue;
        }

        public static bool HasKey(string key) { return s_Store.ContainsKey(key); }
        public static void DeleteKey(string key) { s_Store.Remove(key); }
        public static void DeleteAll() { s_Store.Clear(); }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x; this.y = y;
        }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x; this.y = y; this.z = z;
        }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }

        public override string ToString()
        {
            return "(" + x + ", " + y + ", " + z + ")";
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x; this.y = y; this.z = z; this.w = w;
        }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }
    }
}
