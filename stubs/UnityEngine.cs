// Stand-in for the Unity engine (UnityEngine): a plain tree of objects and components with only
// the members that the plug-in and the example call. Nothing is drawn, there are no frames, and
// Destroy takes effect at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        // A destroyed object is false and equals null, as in the engine.
        public static implicit operator bool(Object obj)
        {
            return !IsNull(obj);
        }

        public static bool operator ==(Object a, Object b)
        {
            return IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return base.Equals(other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        private static bool IsNull(Object obj)
        {
            return ReferenceEquals(obj, null) || obj.destroyed;
        }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null, false);
                foreach (GameObject inTree in gameObject.Tree().ToList())
                {
                    inTree.destroyed = true;
                    inTree.components.ForEach(component => component.destroyed = true);
                }
            }
            else
            {
                (obj as Component)?.gameObject.components.Remove((Component)obj);
                obj.destroyed = true;
            }
        }

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            GameObject copy = original.Copy();
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        // Runs an engine message such as Start or Awake, whatever its access.
        internal static void SendMessage(object target, string methodName)
        {
            target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            Attach(component);
            // Start runs here at once and Awake never does. Unity calls Awake on adding the
            // component and Start only before its first frame update.
            SendMessage(component, "Start");
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            // includeInactive is ignored, since objects have no active state here.
            return Tree().SelectMany(gameObject => gameObject.components.OfType<T>()).ToArray();
        }

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform child in transform.children)
            {
                foreach (GameObject gameObject in child.gameObject.Tree()) yield return gameObject;
            }
        }

        internal GameObject Copy()
        {
            GameObject copy = new GameObject(name);
            foreach (Component component in components.Skip(1))
            {
                // MemberwiseClone copies fields as they are, so a copied component still refers to
                // the original's objects, such as its bones or m_Root. Unity remaps references
                // inside the copied tree to the copies.
                copy.Attach(component.Clone());
            }
            foreach (Transform child in transform.children)
            {
                child.gameObject.Copy().transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        internal Component Clone()
        {
            return (Component)MemberwiseClone();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // worldPositionStays is ignored, as there are no positions. Unity does not, for
            // example, stop an object from being parented under its own child; that check is also
            // absent here.
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            T instance = new T();
            SendMessage(instance, "Awake");
            return instance;
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = Array.Empty<Transform>();
        public Mesh sharedMesh;
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Shader : Object
    {
    }

    public class Mesh : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class AnimationCurve
    {
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message)
        {
            Console.WriteLine("[Warning:Unity] " + message);
        }
    }

    // The placeholder format: one asset path a line. Each asset is a blank object named after
    // its file, made on the first load and handed out again after that.
    public class AssetBundle : Object
    {
        private List<string> paths;
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            using (StreamReader reader = new StreamReader(stream))
            {
                return new AssetBundle { paths = reader.ReadToEnd().Split('\n').Select(line => line.TrimEnd('\r')).ToList() };
            }
        }

        public T LoadAsset<T>(string name) where T : Object, new()
        {
            if (!paths.Contains(name)) return null;
            return LoadOnce<T>(loaded, name, Path.GetFileNameWithoutExtension(name.Split('/', '\\').Last()));
        }

        internal static T LoadOnce<T>(Dictionary<string, Object> loaded, string key, string name) where T : Object, new()
        {
            if (!loaded.TryGetValue(key, out Object asset))
            {
                asset = new T { name = name };
                loaded.Add(key, asset);
            }
            return asset as T;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    // The game's addressable assets: one blank asset per key, named by the key.
    public static class Addressables
    {
        private static readonly Dictionary<string, Object> gameAssets = new Dictionary<string, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new()
        {
            // Any key yields an asset here, whereas Addressables fails the operation for a key it
            // does not know.
            return new AsyncOperationHandle<T>(AssetBundle.LoadOnce<T>(gameAssets, key.ToString(), key.ToString()));
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion()
        {
            return result;
        }
    }
}
