// Stands in for UnityEngine's object model: Object (name, GetInstanceID, Destroy, and Unity's == that treats a
// destroyed object as null), Component, Behaviour and MonoBehaviour. Destroy sends a behaviour its OnDestroy
// message, as the engine does.
using System.Reflection;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public string name { get => Get<string>(); set => Set(value); }

        private bool Destroyed { get => Get<bool>(); set => Set(value); }

        /// <summary>One number per object, the same from every view of it.</summary>
        public int GetInstanceID() => (int)(Pointer.ToInt64() >> 4);

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.Destroyed = true;
            if (obj is MonoBehaviour)
            {
                obj.GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    Type.EmptyTypes)?.Invoke(obj, null);
            }
        }

        /// <summary>Unity's equality: a missing or destroyed object equals null; others compare by identity.</summary>
        public static bool operator ==(Object? x, Object? y)
        {
            var xGone = x is null || x.Destroyed;
            var yGone = y is null || y.Destroyed;
            return xGone || yGone ? xGone && yGone : x!.Pointer == y!.Pointer;
        }

        public static bool operator !=(Object? x, Object? y) => !(x == y);

        public override bool Equals(object? other) => other is Object unity && this == unity;

        public override int GetHashCode() => Pointer.GetHashCode();
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }
}
