// Stand-in for the BepInEx mod loader: the plugin attribute, the plugin base class and its log source.
using System;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The guid and version are dropped in this stub, unlike BepInEx, whose attribute keeps
        /// them as GUID and Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(((BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))).Name);
        }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source)
        {
            _source = source;
        }

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogWarning(object data)
        {
            Log("Warning", data);
        }

        public void LogError(object data)
        {
            Log("Error", data);
        }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + _source + "] " + data);
        }
    }
}
