using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using KoinGames.Maple.Battle.Events;
using KoinGames.Maple.UserData;
using OriginsDeckTracker.Core.Json;
using OriginsDeckTracker.Core.Model;

namespace OriginsDeckTracker.Plugin.Match;

/// <summary>
/// Serialises a delivered game event for the diagnostic log, and produces a
/// fingerprint that identifies a repeated delivery of the same event.
/// </summary>
internal static partial class GameEventCapture
{
    // GameEvent declares these itself; Id and the rest are carried separately
    // on the captured record, so they are kept out of the payload.
    private static readonly HashSet<string> EnvelopeMembers = new(StringComparer.Ordinal)
    {
        "Id", "EventType", "DebugName", "Tags", "Parent", "InheritSyncPointEvent",
        // Pool bookkeeping on pooled event instances.
        "_isInitialized", "_pool",
    };

    /// <summary>
    /// All three caches share CacheLock. PayloadProperties reflects outside the lock, so two
    /// threads may build the same array; the later write replaces it with equal content.
    /// </summary>
    private static readonly Dictionary<Type, PropertyInfo[]> PropertyCache = new();
    private static readonly Dictionary<Type, ConstructorInfo> WrapperConstructorCache = new();
    private static readonly Dictionary<IntPtr, Type> RuntimeTypeCache = new();
    private static readonly object CacheLock = new();

    // Concrete GameEvent subclasses by class name, used to map a runtime
    // IL2CPP class back to its managed wrapper type.
    private static readonly Dictionary<string, Type> EventTypeIndex = BuildEventTypeIndex();

    /// <summary>
    /// Builds the raw record for one delivered event: envelope values read
    /// from the event itself, payload values read through the wrapper of the
    /// event's runtime class.
    /// </summary>
    public static RawGameEvent Capture(GameEvent gameEvent, int sequence, long milliseconds, string source)
    {
        var type = ResolveRuntimeType(gameEvent);
        var view = WrapAsConcreteType(gameEvent, type);
        var payload = new JsonObject();
        // Keeps only the first property of a given name. The walk runs from the most derived class
        // upward, so a subclass property wins over a base one it hides.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in PayloadProperties(type))
        {
            object raw;
            try { raw = property.GetValue(view); }
            catch { continue; }
            object json;
            try { json = ToJson(raw); }
            catch { continue; }
            // Values that convert to null are left out, including null references and non-finite
            // floats.
            if (json != null && seen.Add(property.Name)) payload.Add(property.Name, json);
        }

        var data = new Dictionary<string, object>(StringComparer.Ordinal);
        // Copied into an ordinal dictionary so key matching stays case-sensitive.
        foreach (var field in payload.Fields) data[field.Key] = field.Value;

        return new RawGameEvent
        {
            Sequence = sequence,
            AtMilliseconds = milliseconds,
            Source = source,
            Type = type.Name,
            EventType = Read(() => gameEvent.EventType.ToString(), "?"),
            Id = Read(() => gameEvent.Id, 0),
            ParentId = ReadParentId(gameEvent),
            DebugName = Read(() => gameEvent.DebugName, null),
            Tags = ReadTags(gameEvent),
            Data = data,
        };
    }

    private static Dictionary<string, Type> BuildEventTypeIndex()
    {
        var index = new Dictionary<string, Type>(StringComparer.Ordinal);
        Type[] types;
        // If some types fail to load, the index is built from the ones that did load, not
        // abandoned.
        try { types = typeof(GameEvent).Assembly.GetTypes(); }
        catch (ReflectionTypeLoadException failure)
        { types = Array.FindAll(failure.Types, static type => type != null); }
        foreach (var type in types)
        {
            if (type == null || type.IsAbstract) continue;
            if (!typeof(GameEvent).IsAssignableFrom(type)) continue;
            // Keyed by simple name, so same-named classes in different namespaces collide and the
            // first one found wins.
            index.TryAdd(type.Name, type);
        }
        return index;
    }

    /// <summary>
    /// Re-wraps the delivered object's pointer in the wrapper class of its
    /// runtime type through that class's (IntPtr) constructor, so that the
    /// subclass's own properties can be read. Falls back to the original
    /// object whenever that is not possible.
    /// </summary>
    private static object WrapAsConcreteType(object source, Type type)
    {
        // Non-wrapper objects and objects already of the resolved type are used as they are.
        if (type == source.GetType() || source is not Il2CppObjectBase wrapper) return source;
        lock (CacheLock)
        {
            if (!WrapperConstructorCache.TryGetValue(type, out var constructor))
            {
                // A null result is cached too, so types without an (IntPtr) constructor are not
                // searched again.
                constructor = type.GetConstructor(new[] { typeof(IntPtr) });
                WrapperConstructorCache[type] = constructor;
            }
            if (constructor == null) return source;
            try
            { return wrapper.Pointer == IntPtr.Zero ? source : constructor.Invoke(new object[] { wrapper.Pointer }); }
            catch { return source; }
        }
    }

    /// <summary>
    /// "runtime type|id|parent id", with "-" for a missing parent; null when
    /// there is no event or it cannot be read.
    /// </summary>
    public static string Fingerprint(GameEvent gameEvent)
    {
        if (gameEvent == null) return null;
        try
        {
            var type = ResolveRuntimeType(gameEvent);
            var id = Read(() => gameEvent.Id, 0);
            var parent = ReadParentId(gameEvent);
            // For runtime type "X", id 17 and no parent this gives "X|17|-". An unreadable id
            // appears as 0.
            return type.Name + "|" + id + "|" + (parent?.ToString() ?? "-");
        }
        catch { return null; }
    }

    /// <summary>
    /// Readable scalar properties a type declares below GameEvent, cached per type.
    /// </summary>
    private static PropertyInfo[] PayloadProperties(Type type)
    {
        lock (CacheLock)
        {
            if (PropertyCache.TryGetValue(type, out var cached)) return cached;
        }
        var properties = new List<PropertyInfo>();
        // Stops before GameEvent, so none of its members or those of its bases become payload.
        for (var current = type;
             current != null && current != typeof(GameEvent) && current != typeof(object);
             current = current.BaseType)
        {
            foreach (var property in current.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (!property.CanRead || property.GetIndexParameters().Length != 0) continue;
                // Names with a dot are explicit interface implementations. Leading underscores
                // mark members that are not part of the payload.
                if (property.Name.Contains('.') || property.Name.StartsWith('_')) continue;
                if (EnvelopeMembers.Contains(property.Name)) continue;
                if (IsCollection(property.PropertyType)) continue;
                if (IsFrameworkMember(property.DeclaringType)) continue;
                properties.Add(property);
            }
        }
        var result = properties.ToArray();
        lock (CacheLock) { PropertyCache[type] = result; }
        return result;
    }

    private static bool IsCollection(Type type)
    {
        // String implements collection interfaces but lives in System, so it is ruled out before
        // the namespace test.
        if (type == typeof(string)) return false;
        var ns = type.Namespace;
        return ns != null && (ns.StartsWith("Il2CppSystem.Collections", StringComparison.Ordinal)
            || ns.StartsWith("System.Collections", StringComparison.Ordinal));
    }

    // The class comes from the pointer the game delivered, never from the
    // wrapper's own C# type; unknown classes resolve to GameEvent.
    private static Type ResolveRuntimeType(GameEvent gameEvent)
    {
        var wrapper = gameEvent as Il2CppObjectBase;
        if (wrapper == null) return gameEvent.GetType();
        try
        {
            var pointer = wrapper.ObjectClass;
            // A zero class pointer is not cached; it maps straight to GameEvent.
            if (pointer == IntPtr.Zero) return typeof(GameEvent);
            lock (CacheLock)
            {
                // Fallback results are cached as well, so an unknown class name is looked up only
                // once per pointer.
                if (RuntimeTypeCache.TryGetValue(pointer, out var hit)) return hit;
            }
            var name = Il2CppInterop.Runtime.IL2CPP.il2cpp_class_get_name_(pointer);
            // Matches on the class name alone; a name missing from the index resolves to
            // GameEvent.
            var resolved = name != null && EventTypeIndex.TryGetValue(name, out var type)
                ? type : typeof(GameEvent);
            lock (CacheLock) { RuntimeTypeCache[pointer] = resolved; }
            return resolved;
        }
        catch { return typeof(GameEvent); }
    }

    private static bool IsFrameworkMember(Type declaringType)
    {
        // With no declaring type, the property counts as framework and is skipped.
        if (declaringType == null) return true;
        var ns = declaringType.Namespace;
        return declaringType == typeof(object)
            || (ns != null && (ns.StartsWith("System", StringComparison.Ordinal)
                || ns.StartsWith("Il2CppSystem", StringComparison.Ordinal)
                || ns.StartsWith("Il2CppInterop", StringComparison.Ordinal)));
    }

    private static int? ReadParentId(GameEvent gameEvent)
    {
        try { return gameEvent.Parent?.Id; }
        catch { return null; }
    }

    private static IReadOnlyList<string> ReadTags(GameEvent gameEvent)
    {
        var tags = new List<string>();
        try
        {
            var collection = gameEvent.Tags;
            if (collection == null) return tags;
            var count = collection.Count;
            for (var index = 0; index < count; index++)
            {
                try
                {
                    var tag = collection[index];
                    if (tag != null) tags.Add(tag.Type.ToString());
                }
                catch { /* one unreadable tag does not lose the rest */ }
            }
        }
        catch { /* the diagnostic line keeps what it already has */ }
        return tags;
    }

    private static object ToJson(object value)
    {
        if (value == null) return null;
        switch (value)
        {
            case string text: return text;
            case bool flag: return flag;
            case Enum enumValue: return enumValue.ToString();
            case sbyte or byte or short or ushort or int or uint or long or ulong: return value;
            // NaN and infinities become null, so Capture drops the property.
            case float number: return float.IsFinite(number) ? number : null;
            case double number: return double.IsFinite(number) ? number : null;
            case decimal number: return number;
            case UserCardData card:
                return new JsonObject().Add("kind", "Card")
                    .Add("id", null)
                    .Add("key", Read(() => card.Data?.Key))
                    .Add("name", Read(() => card.Data?.Name));
            case GameEvent nested:
                return new JsonObject().Add("kind", "Event")
                    .Add("id", Read(() => nested.Id)).Add("type", RuntimeTypeName(nested));
        }
        var type = value.GetType();
        // Structs give only their scalar public fields and are not walked any deeper.
        if (type.IsValueType) return StructToJson(value, type);
        var name = ReadProperty<string>(value, "Name");
        var key = ReadProperty<string>(value, "Key");
        var id = ReadProperty<int?>(value, "Id");
        var owner = ReadProperty<int?>(value, "OwningPlayerIndex");
        // When none of Name, Key or Id can be read, only the runtime type name is recorded.
        if (name == null && key == null && id == null)
            return new JsonObject().Add("kind", RuntimeTypeName(value));
        return new JsonObject()
            .Add("kind", RuntimeTypeName(value)).Add("id", id).Add("owner", owner).Add("key", key).Add("name", name);
    }

    /// <summary>
    /// Copies a struct's public instance fields that hold scalar values, and
    /// nothing else.
    /// </summary>
    private static JsonObject StructToJson(object value, Type type)
    {
        var result = new JsonObject().Add("kind", type.Name);
        foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            object member;
            try { member = field.GetValue(value); }
            catch { continue; }
            if (member == null) continue;
            var memberType = member.GetType();
            if (member is string || member is bool || member is Enum
                || memberType.IsPrimitive || member is decimal)
                result.Add(field.Name, ToJson(member));
        }
        return result;
    }

    /// <summary>
    /// Reads a public instance property by name when its type fits
    /// <typeparamref name="T"/>; default when it is missing, does not fit or
    /// throws.
    /// </summary>
    private static T ReadProperty<T>(object target, string name)
    {
        try
        {
            var property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            // The type test runs before the cast, so a property of an unrelated type yields the
            // default instead of an invalid cast.
            return property != null && typeof(T).IsAssignableFrom(property.PropertyType) ? (T)property.GetValue(target) : default;
        }
        catch { return default; }
    }

    private static T Read<T>(Func<T> read, T fallback = default)
    {
        try { return read(); }
        catch { return fallback; }
    }
}
