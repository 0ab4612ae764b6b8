// Stands in for Il2CppInterop.Runtime's IL2CPP native calls, Il2CppClassPointerStore, Il2CppType and
// Il2CppException. Class pointers and names, and managed strings, are real here; walking a class's methods and
// invoking one (what UnityNative does for the card-art exporter) is left to the card-art issue's stand-in and
// throws until then.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime;

public static class IL2CPP
{
    /// <summary>The simple name of the class at <paramref name="klass"/>, as the runtime names it.</summary>
    public static string? il2cpp_class_get_name_(IntPtr klass) => NativeHeap.ClassOf(klass)?.Name;

    /// <summary>A new runtime string holding <paramref name="text"/>.</summary>
    public static IntPtr ManagedStringToIl2Cpp(string text)
    {
        var pointer = NativeHeap.Allocate();
        var native = new NativeHeap.NativeObject(typeof(string));
        native.Fields[string.Empty] = text;
        NativeHeap.Objects[pointer] = native;
        return pointer;
    }

    public static IntPtr il2cpp_class_get_methods(IntPtr klass, ref IntPtr iterator) => throw CardArtIssue();

    public static string? il2cpp_method_get_name_(IntPtr method) => throw CardArtIssue();

    public static uint il2cpp_method_get_param_count(IntPtr method) => throw CardArtIssue();

    public static IntPtr il2cpp_method_get_param(IntPtr method, uint index) => throw CardArtIssue();

    public static string? il2cpp_type_get_name_(IntPtr type) => throw CardArtIssue();

    public static unsafe IntPtr il2cpp_runtime_invoke(IntPtr method, IntPtr obj, void** param, ref IntPtr exc)
        => throw CardArtIssue();

    private static NotSupportedException CardArtIssue()
        => new("the stand-in runtime has no method calls yet; they come with the card-art stand-in");
}

/// <summary>The class pointer of a managed class.</summary>
public static class Il2CppClassPointerStore<T>
{
    public static IntPtr NativeClassPtr => NativeHeap.ClassPointer(typeof(T));
}

public static class Il2CppType
{
    /// <summary>The runtime type object of <typeparamref name="T"/>.</summary>
    public static Il2CppSystem.Type Of<T>() => new(typeof(T));
}

public sealed class Il2CppException(string message) : Exception(message)
{
    /// <summary>Throws when the runtime reported an exception through <paramref name="exception"/>.</summary>
    public static void RaiseExceptionIfNecessary(IntPtr exception)
    {
        if (exception != IntPtr.Zero) throw new Il2CppException($"runtime exception at 0x{exception.ToInt64():x}");
    }
}
