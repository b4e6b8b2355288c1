// Stand-in for BepInEx (the plug-in loader): only the members this plug-in uses.
using System;
using System.Collections.Generic;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID;
        public DependencyFlags Flags;
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        Logging.ManualLogSource logger;
        protected Logging.ManualLogSource Logger
        {
            get { return logger ?? (logger = new Logging.ManualLogSource(((BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)))?.Name ?? GetType().Name)); }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // every line logged, for the host to read
        public static readonly List<string> Lines = new List<string>();
        public string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        /// <summary>
        /// Each line is added to a shared list and written to the console. BepInEx's
        /// ManualLogSource instead raises a log event for its registered listeners.
        /// </summary>
        void Log(string level, object data)
        {
            string line = "[" + level + ": " + SourceName + "] " + data;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
