// Stand-in for BepInEx, the loader that the game runs plug-ins with: the plug-in attributes, the
// base plug-in class with its logger, and a loader that starts the plug-ins of given assemblies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogDebug(object data) => Log("Debug", data);

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            // Writes the entry straight to the console, whereas BepInEx raises it as a log event
            // that its listeners then write out.
            Console.WriteLine("[" + level.PadRight(7) + ":" + sourceName.PadLeft(9) + "] " + data);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        /// <summary>
        /// The started plug-ins by GUID.
        /// </summary>
        public static readonly Dictionary<string, BaseUnityPlugin> Plugins =
            new Dictionary<string, BaseUnityPlugin>();

        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Starts every plug-in class of the assemblies whose hard dependencies are started, so a
        /// dependency always starts first; the others are skipped with an error line.
        /// </summary>
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");

            List<Type> waiting = assemblies
                .SelectMany(assembly => assembly.GetTypes())
                .Where(type => type.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            bool started = true;

            while (started)
            {
                started = false;

                // Only hard dependencies decide the start order in this stub; BepInEx also starts
                // a plug-in after its soft dependencies when they are present.
                foreach (Type type in waiting.Where(type => !MissingDependencies(type).Any()).ToList())
                {
                    waiting.Remove(type);
                    Plugins[type.GetCustomAttribute<BepInPlugin>().GUID] =
                        (BaseUnityPlugin)ManagerObject.AddComponent(type);
                    started = true;
                }
            }

            foreach (Type type in waiting)
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                log.LogError(
                    "Skipping [" + info.Name + " " + info.Version + "]: missing hard dependency " +
                    string.Join(", ", MissingDependencies(type)));
            }
        }

        private static IEnumerable<string> MissingDependencies(Type type)
        {
            return type.GetCustomAttributes<BepInDependency>()
                .Where(dependency => dependency.Flags == BepInDependency.DependencyFlags.HardDependency &&
                    !Plugins.ContainsKey(dependency.DependencyGUID))
                .Select(dependency => dependency.DependencyGUID);
        }
    }
}
