// Stand-in for the Unity engine (UnityEngine.dll): the members Cat Cosmetics and the game call,
// and a frame loop (FrameLoop) that whoever starts the game drives in place of the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name;

        public string name
        {
            get { return _name ?? ""; }
            set { _name = value; }
        }
    }

    public class Component : Object
    {
    }

    public class Transform : Component
    {
        public Vector3 localScale;
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// This stub returns nothing, unlike Unity, where StartCoroutine returns a Coroutine; as in
        /// Unity, the first step runs at once.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            FrameLoop.Start(routine);
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            _components.Add(component);
            // Only Awake runs here, called at once through reflection; Unity also calls OnEnable
            // and later Start, which this stub never calls.
            MethodInfo awake = typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (awake != null)
                awake.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in _components)
            {
                if (component is T)
                    return (T)component;
            }
            return null;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    // runs coroutines as the engine does: one Advance is one frame
    public static class FrameLoop
    {
        private class Routine
        {
            public IEnumerator body;
            public float wait;
        }

        private static readonly List<Routine> _routines = new List<Routine>();

        public static bool Running
        {
            get { return _routines.Count > 0; }
        }

        internal static void Start(IEnumerator body)
        {
            Routine routine = new Routine { body = body };
            if (Resume(routine))
                _routines.Add(routine);
        }

        public static void Advance(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            foreach (Routine routine in _routines.ToArray())
            {
                routine.wait -= deltaTime;
                if (routine.wait <= 0f && !Resume(routine))
                    _routines.Remove(routine);
            }
        }

        private static bool Resume(Routine routine)
        {
            if (!routine.body.MoveNext())
                return false;
            WaitForSeconds wait = routine.body.Current as WaitForSeconds;
            routine.wait = wait != null ? wait.seconds : 0f;
            return true;
        }
    }

    // a folder of PNGs stands in for a bundle file: one sprite per file, named after its stem
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> _loaded = new List<AssetBundle>();
        private readonly List<Object> _assets = new List<Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            // Unity's LoadFromFile returns null for a path it cannot load, while here a missing
            // folder makes Directory.GetFiles throw.
            AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string file in Directory.GetFiles(path, "*.png"))
                bundle._assets.Add(new Sprite { name = Path.GetFileNameWithoutExtension(file) });
            _loaded.Add(bundle);
            return bundle;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles()
        {
            return _loaded;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            foreach (Object asset in _assets)
            {
                if (asset is T && string.Equals(asset.name, name, StringComparison.OrdinalIgnoreCase))
                    return (T)asset;
            }
            return null;
        }
    }
}
