// Stands in for Il2CppInterop's runtime arrays (Il2CppInterop.Runtime.InteropTypes.Arrays): Il2CppStringArray,
// Il2CppReferenceArray<T> and Il2CppStructArray<T>, each a runtime object holding its elements.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

/// <summary>
/// Elements here can be read by index only, while Il2CppInterop's arrays can also be set by index
/// and enumerated.
/// </summary>
public class Il2CppArrayBase<T> : Il2CppObjectBase
{
    public Il2CppArrayBase(T[] elements) => Elements = elements;
    public Il2CppArrayBase(IntPtr pointer) : base(pointer) { }

    private T[] Elements { get => Get<T[]>(); set => Set(value); }

    public int Length => Elements.Length;

    public T this[int index] => Elements[index];
}

public sealed class Il2CppStringArray : Il2CppArrayBase<string>
{
    public Il2CppStringArray(string[] elements) : base(elements) { }
    public Il2CppStringArray(IntPtr pointer) : base(pointer) { }
}

public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
{
    public Il2CppReferenceArray(T[] elements) : base(elements) { }
    public Il2CppReferenceArray(IntPtr pointer) : base(pointer) { }
}

public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
{
    public Il2CppStructArray(T[] elements) : base(elements) { }
    public Il2CppStructArray(IntPtr pointer) : base(pointer) { }
}
