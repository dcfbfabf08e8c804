// Plain stand-in for Il2CppInterop.Runtime (not the real interop layer): managed objects with a fake
// native pointer, delegate conversion as a plain C# delegate cast, and Il2CppSystem.Action<T>.
// Only the members FMDofProbe calls, plus the namespaces its usings name.

namespace Il2CppInterop.Runtime
{
    /// <summary>Turns a managed delegate into the delegate type Unity expects. Here both are plain C# delegates.</summary>
    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate =>
            @delegate == null ? null : (T)Delegate.CreateDelegate(typeof(T), @delegate, @delegate.GetType().GetMethod("Invoke"));
    }

    /// <summary>The interop runtime's entry class; the plug-in only reads its assembly's version.</summary>
    public static class IL2CPP { }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Base of every wrapped IL2CPP object. Each instance gets its own fake native pointer.</summary>
    public class Il2CppObjectBase
    {
        static long _next;

        public Il2CppObjectBase() : this(IntPtr.Zero) { }

        /// <summary>A zero pointer draws a fresh one, so two objects never share a pointer unless the host sets it.</summary>
        public Il2CppObjectBase(IntPtr pointer) =>
            Pointer = pointer != IntPtr.Zero ? pointer : new IntPtr(Interlocked.Increment(ref _next));

        /// <summary>Settable so a host can make two wrappers of "the same native object".</summary>
        public IntPtr Pointer { get; set; }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

// Namespaces the plug-in imports without using anything from them. A namespace exists in a
// referenced assembly only through a type in it, hence the empty internal classes.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays { internal static class NamespaceAnchor { } }
namespace Il2CppInterop.Runtime.Injection { internal static class NamespaceAnchor { } }
namespace Il2CppInterop.Runtime.Attributes { internal static class NamespaceAnchor { } }

namespace Il2CppSystem
{
    /// <summary>The IL2CPP side's System.Action&lt;T&gt; (the type of Keyboard.onTextInput), here a plain delegate.</summary>
    public delegate void Action<T>(T obj);
}
