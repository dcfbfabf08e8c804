// Plain stand-in for BepInEx 6 (IL2CPP build), not the loader itself: the plug-in attributes, Paths
// (set by the host), a log source that prints and keeps its lines, BasePlugin with Load() and
// AddComponent<T>(), and the Il2CppInteropManager that the plug-in's loader check reads by reflection.
// Nothing loads plug-ins: the host creates the plug-in, calls Load(), and runs
// BasePlugin.UpdateComponents() once a frame.

using System.Reflection;
using System.Runtime.ExceptionServices;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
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
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>The loader's folders; the host sets them.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; set; } = "";
        public static string PluginPath { get; set; } = "";
        public static string ConfigPath { get; set; } = "";
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        /// <summary>Every line logged, as printed: "[Warning:The Director] text".</summary>
        public List<string> Lines { get; } = new();

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data)
        {
            var line = $"[{level,-7}:{SourceName}] {data}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration { internal static class NamespaceAnchor { } }
namespace BepInEx.Core.Logging.Interpolation { internal static class NamespaceAnchor { } }

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        static readonly List<(MonoBehaviour component, MethodInfo update)> _components = new();

        protected BasePlugin() =>
            Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);

        /// <summary>The plug-in's log source, named after its BepInPlugin name.</summary>
        public ManualLogSource Log { get; }

        public abstract void Load();

        /// <summary>Creates the component (parameterless or IntPtr constructor); its Update() then runs once a frame.</summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            var t = typeof(T);
            var component = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? (T)Activator.CreateInstance(t, nonPublic: true)
                : (T)Activator.CreateInstance(t, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { IntPtr.Zero }, null);
            var update = t.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            lock (_components) _components.Add((component, update));
            return component;
        }

        /// <summary>The components added so far, in order.</summary>
        public static IReadOnlyList<MonoBehaviour> Components
        {
            get { lock (_components) return _components.Select(c => c.component).ToList(); }
        }

        /// <summary>
        /// Host side, once a frame: runs Update() of every enabled component added so far. An exception
        /// from an Update reaches the host as thrown.
        /// </summary>
        public static void UpdateComponents()
        {
            List<(MonoBehaviour component, MethodInfo update)> now;
            lock (_components) now = _components.ToList();
            foreach (var (component, update) in now)
            {
                if (update == null || !component.enabled) continue;
                try { update.Invoke(component, null); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
        }
    }

    /// <summary>
    /// The loader's interop manager, read by reflection as the real one would be: the private
    /// UpdateInteropAssemblies setting (an entry with a Value), HashPath and ComputeHash().
    /// </summary>
    public static class Il2CppInteropManager
    {
        public sealed class Setting
        {
            public bool Value { get; set; } = true;
        }

        static readonly Setting UpdateInteropAssemblies = new();

        /// <summary>Host side: the UpdateInteropAssemblies setting (true by default).</summary>
        public static bool UpdateInterop { get => UpdateInteropAssemblies.Value; set => UpdateInteropAssemblies.Value = value; }

        /// <summary>Host side: what ComputeHash() returns, the hash of the game as it is now.</summary>
        public static string GameHash { get; set; } = "";

        static string HashPath => Path.Combine(Paths.GameRootPath ?? "", "BepInEx", "interop", "assembly-hash.txt");

        static string ComputeHash() => GameHash;
    }
}
