// Plain stand-in for the game's SI.* assemblies, not the game: its picture element, its input manager
// with the block requests that gate the game's shortcuts, and its singleton holder. It must not define
// any UnityEngine / UIElements / InputSystem name (the plug-in imports SI.* next to them).

using UnityEngine;

namespace SI.UI
{
    /// <summary>The game's picture element: SetImage loads the picture stored under a key.</summary>
    public class Image : UnityEngine.UIElements.Image
    {
        /// <summary>Host side: the game's pictures by key ("person_123", "newgen_123", …). A key not here loads nothing.</summary>
        public static readonly Dictionary<string, Texture> Pictures = new();

        /// <summary>The last key asked for.</summary>
        public string Key { get; private set; }

        public void SetImage(string key, object options)
        {
            Key = key;
            image = key != null && Pictures.TryGetValue(key, out var t) ? t : null;
        }
    }
}

namespace SI.Input
{
    public class InputRequestKey
    {
        public InputRequestKey(object owner, string name)
        {
            Owner = owner;
            Name = name;
        }

        public object Owner { get; }
        public string Name { get; }
    }

    public class InputManager
    {
        public bool IsExclusiveInputActive { get; set; }

        public List<InputRequestKey> m_inputBlockRequests = new();

        public bool InputBlocked => m_inputBlockRequests.Count > 0;

        public void BlockInput(InputRequestKey key) { if (!m_inputBlockRequests.Contains(key)) m_inputBlockRequests.Add(key); }

        public void UnblockInput(InputRequestKey key) => m_inputBlockRequests.Remove(key);
    }
}

namespace SI.Core
{
    public class ManualSingleton<T> where T : class
    {
        /// <summary>Null until the host sets it.</summary>
        public static T Instance { get; set; }
    }
}

// Namespaces the plug-in imports without using anything from them.
namespace SI { internal static class NamespaceAnchor { } }
namespace SI.Bindable { internal static class NamespaceAnchor { } }
namespace SI.UI.Public { internal static class NamespaceAnchor { } }
namespace SI.UIControls { internal static class NamespaceAnchor { } }
