// Stands in for Il2CppInterop's Il2CppObjectBase (Il2CppInterop.Runtime.InteropTypes), the managed view of an
// object that lives in the IL2CPP runtime, and for that runtime's object heap. Here the heap is in this process:
// `new` on a class allocates an object with a pointer, its class and its fields; a view made from the pointer
// (`new T(pointer)`, TryCast) reads and writes the same object's fields.
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime.InteropTypes;

public abstract class Il2CppObjectBase
{
    /// <summary>Allocates a new object of the class being constructed.</summary>
    protected Il2CppObjectBase()
    {
        Pointer = NativeHeap.Allocate();
        NativeHeap.Objects[Pointer] = new NativeHeap.NativeObject(GetType());
    }

    /// <summary>A view of the object at <paramref name="pointer"/>.</summary>
    protected Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;

    public IntPtr Pointer { get; }

    /// <summary>The class of the object itself, whatever class this view was made as.</summary>
    public IntPtr ObjectClass => NativeHeap.ClassPointer(Native.Class);

    /// <summary>A view of this object as <typeparamref name="T"/>; null when its class is not one.</summary>
    public T? TryCast<T>() where T : Il2CppObjectBase
        => !typeof(T).IsAssignableFrom(Native.Class) ? null
            : this as T ?? (T)Activator.CreateInstance(typeof(T), Pointer)!;

    /// <summary>Reads a field of the object; default while it was never set.</summary>
    protected T Get<T>([CallerMemberName] string field = "")
        => Native.Fields.TryGetValue(field, out var value) && value is T typed ? typed : default!;

    protected void Set<T>(T value, [CallerMemberName] string field = "") => Native.Fields[field] = value;

    private NativeHeap.NativeObject Native => NativeHeap.Objects[Pointer];
}

/// <summary>The objects and classes of the stand-in runtime, by pointer.</summary>
internal static class NativeHeap
{
    internal sealed class NativeObject(Type type)
    {
        public readonly Type Class = type;
        public readonly ConcurrentDictionary<string, object?> Fields = new(StringComparer.Ordinal);
    }

    internal static readonly ConcurrentDictionary<IntPtr, NativeObject> Objects = new();
    private static readonly ConcurrentDictionary<Type, IntPtr> ClassPointers = new();
    private static readonly ConcurrentDictionary<IntPtr, Type> Classes = new();
    private static long _last = 0x10000;

    internal static IntPtr Allocate() => new(Interlocked.Add(ref _last, 0x10));

    internal static IntPtr ClassPointer(Type type) => ClassPointers.GetOrAdd(type, static type =>
    {
        var pointer = Allocate();
        Classes[pointer] = type;
        return pointer;
    });

    internal static Type? ClassOf(IntPtr pointer) => Classes.TryGetValue(pointer, out var type) ? type : null;
}
