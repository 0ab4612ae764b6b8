// Stands in for Il2CppSystem, the runtime's base class library as Il2CppInterop wraps it: Object, Type and the
// generic collections. As in Il2CppInterop, the runtime's interfaces are classes; here List<T> derives from the
// IReadOnlyList<T>, IReadOnlyCollection<T> and IEnumerable<T> it implements, so TryCast reaches them, and their
// views read the list's items.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }

    public sealed class Type : Object
    {
        public Type(IntPtr pointer) : base(pointer) { }
        public Type(System.Type managed) => Managed = managed;

        /// <summary>The managed class this type object names.</summary>
        public System.Type Managed { get => Get<System.Type>(); private set => Set(value); }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class IEnumerable<T> : Object
    {
        public IEnumerable() { }
        public IEnumerable(IntPtr pointer) : base(pointer) { }

        /// <summary>The items of the list behind this view.</summary>
        protected System.Collections.Generic.List<T> Items
        {
            get => Get<System.Collections.Generic.List<T>>();
            set => Set(value);
        }
    }

    public class IReadOnlyCollection<T> : IEnumerable<T>
    {
        public IReadOnlyCollection() { }
        public IReadOnlyCollection(IntPtr pointer) : base(pointer) { }

        public int Count => Items.Count;
    }

    public class IReadOnlyList<T> : IReadOnlyCollection<T>
    {
        public IReadOnlyList() { }
        public IReadOnlyList(IntPtr pointer) : base(pointer) { }

        public T this[int index] => Items[index];
    }

    public class List<T> : IReadOnlyList<T>
    {
        public List() => Items = new System.Collections.Generic.List<T>();
        public List(IntPtr pointer) : base(pointer) { }

        public void Add(T item) => Items.Add(item);
        public bool Remove(T item) => Items.Remove(item);
    }
}
