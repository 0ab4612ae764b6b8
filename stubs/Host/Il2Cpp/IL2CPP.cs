// Stands in for Il2CppInterop.Runtime's IL2CPP native calls, Il2CppClassPointerStore, Il2CppType and
// Il2CppException. Class pointers and names, and managed strings, are real here. A class's methods are the public
// methods its managed class declares, each handed out once as a method pointer; a parameter's type is named by its
// class pointer. il2cpp_runtime_invoke calls the method by reflection: the arguments and the instance are heap
// pointers read back as the objects (or strings) they hold, the result goes back as its pointer, and an exception the
// method throws is put on the heap and reported through the exception out-parameter.
using System.Collections.Concurrent;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime;

public static class IL2CPP
{
    /// <summary>The simple name of the class at <paramref name="klass"/>, as the runtime names it.</summary>
    public static string? il2cpp_class_get_name_(IntPtr klass) => NativeHeap.ClassOf(klass)?.Name;

    private static readonly ConcurrentDictionary<MethodInfo, IntPtr> MethodPointers = new();
    private static readonly ConcurrentDictionary<IntPtr, MethodInfo> MethodsByPointer = new();

    /// <summary>A new runtime string holding <paramref name="text"/>.</summary>
    public static IntPtr ManagedStringToIl2Cpp(string text) => Box(text);

    /// <summary>The class's next method after <paramref name="iterator"/> (zero to start); zero after the last.</summary>
    public static IntPtr il2cpp_class_get_methods(IntPtr klass, ref IntPtr iterator)
    {
        var methods = NativeHeap.ClassOf(klass)!.GetMethods(
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
        var next = (int)iterator;
        if (next >= methods.Length) return IntPtr.Zero;
        iterator = next + 1;
        return MethodPointers.GetOrAdd(methods[next], static method =>
        {
            var pointer = NativeHeap.Allocate();
            MethodsByPointer[pointer] = method;
            return pointer;
        });
    }

    public static string? il2cpp_method_get_name_(IntPtr method) => MethodsByPointer[method].Name;

    public static uint il2cpp_method_get_param_count(IntPtr method) => (uint)MethodsByPointer[method].GetParameters().Length;

    /// <summary>The type of parameter <paramref name="index"/>, as its class pointer.</summary>
    public static IntPtr il2cpp_method_get_param(IntPtr method, uint index)
        => NativeHeap.ClassPointer(MethodsByPointer[method].GetParameters()[index].ParameterType);

    /// <summary>The type's full name as the runtime names it: Il2CppSystem's classes are the runtime's System.</summary>
    public static string? il2cpp_type_get_name_(IntPtr type)
    {
        var name = NativeHeap.ClassOf(type)?.FullName;
        return name != null && name.StartsWith("Il2CppSystem.", StringComparison.Ordinal) ? name["Il2Cpp".Length..] : name;
    }

    public static unsafe IntPtr il2cpp_runtime_invoke(IntPtr method, IntPtr obj, void** param, ref IntPtr exc)
    {
        var info = MethodsByPointer[method];
        var parameters = info.GetParameters();
        var arguments = new object?[parameters.Length];
        for (var i = 0; i < arguments.Length; i++) arguments[i] = Managed((IntPtr)param[i]);
        try
        {
            return info.Invoke(info.IsStatic ? null : Managed(obj), arguments) switch
            {
                null => IntPtr.Zero,
                string text => Box(text),
                var result => ((Il2CppObjectBase)result).Pointer,
            };
        }
        catch (TargetInvocationException thrown)
        {
            exc = Box(thrown.InnerException!);
            return IntPtr.Zero;
        }
    }

    /// <summary>The string at <paramref name="pointer"/>, or a view of the object there as its own class.</summary>
    private static object? Managed(IntPtr pointer)
    {
        if (pointer == IntPtr.Zero) return null;
        var native = NativeHeap.Objects[pointer];
        return native.Class == typeof(string) ? native.Fields[string.Empty] : Activator.CreateInstance(native.Class, pointer);
    }

    /// <summary>A new runtime object of <paramref name="value"/>'s class holding it.</summary>
    private static IntPtr Box(object value)
    {
        var pointer = NativeHeap.Allocate();
        var native = new NativeHeap.NativeObject(value.GetType());
        native.Fields[string.Empty] = value;
        NativeHeap.Objects[pointer] = native;
        return pointer;
    }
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
        if (exception == IntPtr.Zero) return;
        var thrown = (Exception)NativeHeap.Objects[exception].Fields[string.Empty]!;
        throw new Il2CppException($"{thrown.GetType().FullName}: {thrown.Message}");
    }
}
