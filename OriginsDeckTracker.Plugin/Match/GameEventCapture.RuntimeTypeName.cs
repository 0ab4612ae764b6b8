using System;
using Il2CppInterop.Runtime.InteropTypes;

namespace OriginsDeckTracker.Plugin.Match;

internal static partial class GameEventCapture
{
    /// <summary>
    /// The class name of the object as the runtime knows it: for an IL2CPP object its own class,
    /// read through its class pointer, since the wrapper may be a base class; otherwise, or when
    /// that cannot be read, the managed type's name.
    /// </summary>
    private static string RuntimeTypeName(object value)
    {
        if (value is Il2CppObjectBase wrapper)
        {
            try
            {
                var pointer = wrapper.ObjectClass;
                var name = pointer == IntPtr.Zero ? null : Il2CppInterop.Runtime.IL2CPP.il2cpp_class_get_name_(pointer);
                if (!string.IsNullOrEmpty(name)) return name;
            }
            catch { /* the managed name below still names it */ }
        }
        return value.GetType().Name;
    }
}
