/*
 * Serializes a World object graph into a ByteWriter stream of tagged values. RefEq supplies object
 * identity for the reference table. ContentIndex maps registered GameData content by type and id,
 * so that content is stored as a reference rather than copied. GraphWriter walks the graph
 * recursively from the root World through WriteValue. A type's descriptor is written inline the
 * first time it is met, and each reference object gets an id when first written; later meetings
 * emit only those indexes, so the bytes depend on visit order. The canonical flag sorts dictionary
 * keys and hash-set items so output does not follow their enumeration order.
 */
using System.Collections;
using System.Reflection;

namespace OpenAT.Sim.Save;

/// <summary>Reference identity — two distinct companies can hold equal field values.</summary>
internal sealed class RefEq : IEqualityComparer<object>
{
    public static readonly RefEq Instance = new();
    public new bool Equals(object? a, object? b) => ReferenceEquals(a, b);
    /// <summary>
    /// RuntimeHelpers.GetHashCode ignores any overridden GetHashCode, which keeps hashing
    /// consistent with ReferenceEquals.
    /// </summary>
    public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
}

/// <summary>
/// GameData content is immutable, read-only and fully recomputable — serializing it is
/// pure duplication bloat, and restoring a duplicate would be harmful. Content-typed
/// references are therefore emitted as (type, id) and resolved against the live Registry.
/// </summary>
internal sealed class ContentIndex
{
    private readonly Dictionary<Type, Dictionary<int, object>> _byType = new();

    /// <summary>
    /// Reflects over every GameData instance field, public or not. It keeps only Registry&lt;T&gt;
    /// or List&lt;T&gt; fields whose T implements IContent, and fields sharing the same T merge
    /// into one map.
    /// </summary>
    public ContentIndex(Data.GameData? data)
    {
        if (data == null) return;
        foreach (var f in typeof(Data.GameData).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            var ft = f.FieldType;
            if (!ft.IsGenericType) continue;
            var gd = ft.GetGenericTypeDefinition();
            if (gd != typeof(Core.Registry<>) && gd != typeof(List<>)) continue;
            Type et = ft.GetGenericArguments()[0];
            if (!typeof(Core.IContent).IsAssignableFrom(et)) continue;
            var coll = f.GetValue(data);
            // Registry exposes All; a List is itself the enumerable
            var all = gd == typeof(Core.Registry<>) ? (IEnumerable?)ft.GetProperty("All")!.GetValue(coll) : coll as IEnumerable;
            if (all == null) continue;
            if (!_byType.TryGetValue(et, out var map)) _byType[et] = map = new();
            // On a duplicate Id the first object seen keeps the slot, so later objects with that
            // Id do not count as registered.
            foreach (var o in all) if (o is Core.IContent c && !map.ContainsKey(c.Id)) map[c.Id] = o;
        }
    }

    private Dictionary<int, object>? MapFor(Type t)
    {
        // Walks up the base types, so an instance of a subclass is looked up in the map of its
        // nearest registered ancestor type.
        for (Type? k = t; k != null; k = k.BaseType)
            if (_byType.TryGetValue(k, out var m)) return m;
        return null;
    }

    /// <summary>An object is content only if it IS the registry instance for its id.</summary>
    public bool IsRegistered(object o) => o is Core.IContent c
        && MapFor(o.GetType()) is { } m && m.TryGetValue(c.Id, out var cur) && ReferenceEquals(cur, o);

    /// <summary>
    /// Returns null when no map or no entry matches.
    /// </summary>
    public object Resolve(Type t, int id)
        => MapFor(t) is { } m && m.TryGetValue(id, out var o) ? o : null!;
}

/// <summary>
/// Reference-tracking object-graph serializer.
///
///  1. A type descriptor (name, kind and field names) is written once per type;
///     later uses of the type are indexes into it.
///  2. References are tracked per object, so shared objects keep their identity
///     and cycles collapse to references.
/// </summary>
internal sealed class GraphWriter
{
    private readonly ByteWriter _o;
    private readonly World _root;
    /// <summary>
    /// Object-to-id table; ids are handed out in first-write order.
    /// </summary>
    private readonly Dictionary<object, int> _ids = new(RefEq.Instance);
    /// <summary>
    /// Type-to-descriptor index, assigned 0, 1, 2 and so on in order of first use.
    /// </summary>
    private readonly Dictionary<Type, int> _types = new();
    private readonly bool _machinery, _canonical;
    private readonly ContentIndex _content;
    private int _nextId = 1;   // 0 is the root World instance
    public int ObjectCount => _nextId;
    public int TypeCount => _types.Count;
    public IEnumerable<Type> Types => _types.Keys;

    public GraphWriter(ByteWriter o, World root, bool machinery = false, bool canonical = false)
    {
        _o = o; _root = root; _machinery = machinery; _canonical = canonical;
        _content = new ContentIndex(root.Data);
        // The root is pre-registered as id 0, so any field pointing back to the World writes Ref 0
        // instead of a second copy.
        _ids[root] = 0;
    }

    public void WriteRoot()
    {
        var st = SaveTypes.Get(_root.GetType(), _machinery);
        _o.Byte((byte)Tag.Object);
        WriteType(st);                   // the file IS the World, written inline
        ((ISaveHooks)_root).OnBeforeSave(_root);
        // OnBeforeSave runs before the root's fields are read, so whatever it updates is what gets
        // written.
        WriteFields(st, _root);
    }

    private void WriteType(SaveType st)
    {
        // A known type costs one varint. The first use writes id, name and kind, plus the field
        // names for objects and structs, and that field order fixes the order in which the values
        // follow.
        if (_types.TryGetValue(st.Type, out int id)) { _o.UVar((ulong)id); return; }
        id = _types.Count;
        _types[st.Type] = id;
        _o.UVar((ulong)id);
        _o.Str(TypeNames.Of(st.Type));
        _o.Byte((byte)st.Kind);
        if (st.Kind == TypeKind.Object || st.Kind == TypeKind.Struct)
        {
            _o.UVar((ulong)st.Fields.Length);
            foreach (var f in st.Fields) _o.Str(f.Name);
        }
    }

    private void WriteFields(SaveType st, object obj)
    {
        // Rethrows with the field name prepended, so nested failures build a path like
        // fieldA.[3].fieldB followed by the failing type's message.
        foreach (var f in st.Fields)
            try { WriteValue(f.Info.GetValue(obj)); }
            catch (SaveException e) { throw new SaveException(f.Name + "." + e.Message, e.InnerException); }
    }

    /// <summary>Encode a dynamically-typed value (object field or collection member).</summary>
    public void WriteValue(object? v)
    {
        if (v == null) { _o.Byte((byte)Tag.Null); return; }
        if (ReferenceEquals(v, _root)) { _o.Byte((byte)Tag.Ref); _o.UVar(0); return; }

        var t = v.GetType();

        if (t.IsEnum)
        {
            // The enum's own type is recorded, so a *changed* underlying type (int↔
            // ushort↔long) widens/narrows on read instead of reading stale bytes.
            if (SaveTypes.IsSkipped(t, _machinery)) { _o.Byte((byte)Tag.Null); return; }
            _o.Byte((byte)Tag.Enum);
            WriteType(SaveTypes.Get(t, _machinery));
            var ut = Enum.GetUnderlyingType(t);
            // A ulong-backed enum is reinterpreted bit for bit, so values above long.MaxValue
            // survive. Every other enum goes through Int64 and zig-zag.
            _o.Var(ut == typeof(ulong) ? unchecked((long)Convert.ToUInt64(v)) : Convert.ToInt64(v));
            return;
        }

        switch (Type.GetTypeCode(t))
        {
            case TypeCode.Boolean: _o.Byte((byte)((bool)v ? Tag.True : Tag.False)); return;
            case TypeCode.SByte:   _o.Byte((byte)Tag.I8);  _o.Var((sbyte)v);   return;
            case TypeCode.Byte:    _o.Byte((byte)Tag.U8);  _o.UVar((byte)v);   return;
            case TypeCode.Int16:   _o.Byte((byte)Tag.I16); _o.Var((short)v);   return;
            case TypeCode.UInt16:  _o.Byte((byte)Tag.U16); _o.UVar((ushort)v); return;
            case TypeCode.Int32:   _o.Byte((byte)Tag.I32); _o.Var((int)v);     return;
            case TypeCode.UInt32:  _o.Byte((byte)Tag.U32); _o.UVar((uint)v);   return;
            case TypeCode.Int64:   _o.Byte((byte)Tag.I64); _o.Var((long)v);    return;
            case TypeCode.UInt64:  _o.Byte((byte)Tag.U64); _o.UVar((ulong)v);  return;
            case TypeCode.Char:    _o.Byte((byte)Tag.Char); _o.UVar((char)v);   return;
            // GetBytes and ToUInt32 use the same machine byte order, so the pair yields the
            // float's raw bit pattern, which Fixed32 then writes little-endian.
            case TypeCode.Single: _o.Byte((byte)Tag.F32); _o.Fixed32(BitConverter.ToUInt32(BitConverter.GetBytes((float)v), 0)); return;
            case TypeCode.Double: _o.Byte((byte)Tag.F64); _o.Fixed64(unchecked((ulong)BitConverter.DoubleToInt64Bits((double)v))); return;
            case TypeCode.String: _o.Byte((byte)Tag.String); _o.Str((string)v); return;
            case TypeCode.Decimal:
            {
                _o.Byte((byte)Tag.Decimal);
                var bits = decimal.GetBits((decimal)v);
                // GetBits returns four ints: three hold the mantissa and one holds sign and scale.
                // Each is written as a fixed 32-bit word.
                for (int i = 0; i < bits.Length; i++) _o.Fixed32(unchecked((uint)bits[i]));
                return;
            }
            case TypeCode.DateTime:
            {
                var d = (DateTime)v;
                // Ticks alone lose whether the time is UTC, local or unspecified, so Kind follows
                // as one byte.
                _o.Byte((byte)Tag.DateTime); _o.Var(d.Ticks); _o.Byte((byte)d.Kind);
                return;
            }
        }

        var st = SaveTypes.Get(t, _machinery);

        switch (st.Kind)
        {
            case TypeKind.Skip:       _o.Byte((byte)Tag.Null); return;
            case TypeKind.TypeValue:  _o.Byte((byte)Tag.TypeValue); _o.Str(TypeNames.Of((Type)v)); return;
            case TypeKind.Unsupported:
                // Refusing names the field that needs attention instead of silently dropping it.
                throw new SaveException($" type {TypeNames.Of(t)} cannot be saved; mark the field or type [NotSaved] (and rebuild it in " + nameof(ISaveHooks) + ".OnAfterLoad), or use a supported collection");
            case TypeKind.Struct:
                // Inline, NO object-table id: a value type has no identity and a boxed copy
                // aliases nothing.
                _o.Byte((byte)Tag.Struct);
                WriteType(st);
                WriteFields(st, v!);
                return;
        }

        // Structs returned earlier, so only reference objects reach this id lookup. A repeat
        // meeting writes just the id.
        if (_ids.TryGetValue(v, out int id)) { _o.Byte((byte)Tag.Ref); _o.UVar((ulong)id); return; }

        // Registered content is written as (type, id) and re-resolved.
        if (v is Core.IContent ci && _content.IsRegistered(v))
        {
            // Content never gets an id, so every reference to it repeats the type and the
            // Var-encoded id.
            _o.Byte((byte)Tag.Content);
            WriteType(st);
            _o.Var(ci.Id);
            return;
        }

        // Register BEFORE writing children, so cycles and sharing collapse to Ref.
        _ids[v] = _nextId++;

        switch (st.Kind)
        {
            case TypeKind.Object:
            {
                _o.Byte((byte)Tag.Object);
                WriteType(st);
                // The hook receives the root World rather than the object itself, and it runs
                // after the object already has its id.
                if (v is ISaveHooks hooks) hooks.OnBeforeSave(_root);
                WriteFields(st, v);
                return;
            }
            case TypeKind.Array: WriteArray(st, (Array)v); return;
            case TypeKind.List:
            {
                var l = (IList)v;
                _o.Byte((byte)Tag.List); WriteType(st);
                // The count precedes the elements, and each element carries its own tag, so
                // members can differ in runtime type.
                _o.UVar((ulong)l.Count);
                for (int i = 0; i < l.Count; i++)
                    try { WriteValue(l[i]); }
                    catch (SaveException e) { throw new SaveException("[" + i + "]." + e.Message, e.InnerException); }
                return;
            }
            case TypeKind.Dictionary:
            {
                var d = (IDictionary)v;
                _o.Byte((byte)Tag.Dictionary); WriteType(st);
                _o.UVar((ulong)d.Count);
                var keys = new List<object?>(d.Count);
                foreach (DictionaryEntry e in d) keys.Add(e.Key);
                // Keys are gathered first so they can be sorted; without _canonical they keep the
                // dictionary's enumeration order.
                if (_canonical) SortCanonical(keys);
                // Each entry is written key then value. Only a failure in the value adds the key
                // to the error path.
                foreach (var k in keys) { WriteValue(k); try { WriteValue(d[k!]); } catch (SaveException e) { throw new SaveException("[" + k + "]." + e.Message, e.InnerException); } }
                return;
            }
            case TypeKind.HashSet:
            case TypeKind.Queue:
            case TypeKind.Stack:
            {
                var items = new List<object?>();
                foreach (var x in (IEnumerable)v) items.Add(x);
                // Only hash sets are sorted, because queue and stack order is part of their
                // content and is kept as enumerated.
                if (_canonical && st.Kind == TypeKind.HashSet) SortCanonical(items);
                _o.Byte((byte)(st.Kind == TypeKind.HashSet ? Tag.HashSet
                            : st.Kind == TypeKind.Queue ? Tag.Queue : Tag.Stack));
                WriteType(st);
                _o.UVar((ulong)items.Count);
                for (int i = 0; i < items.Count; i++)
                    try { WriteValue(items[i]); }
                    catch (SaveException e) { throw new SaveException("[" + i + "]." + e.Message, e.InnerException); }
                return;
            }
            default: throw new SaveException(" unexpected type " + TypeNames.Of(t));
        }
    }

    private void WriteArray(SaveType st, Array a)
    {
        _o.Byte((byte)Tag.Array);
        WriteType(st);
        int rank = a.Rank;
        _o.UVar((ulong)rank);
        for (int d = 0; d < rank; d++) _o.UVar((ulong)a.GetLength(d));
        // Flag byte 1 means the whole array follows as one length-prefixed block of ByteLength
        // bytes. Flag byte 0 means tagged elements follow one by one.
        if (st.PrimitiveElements)
        {
            // Primitive elements are block-copied whole.
            _o.Byte(1);
            _o.Block(a, System.Buffer.ByteLength(a));
            return;
        }
        _o.Byte(0);
        if (rank == 1)
        {
            for (int i = 0; i < a.Length; i++)
                try { WriteValue(a.GetValue(i)); }
                catch (SaveException e) { throw new SaveException("[" + i + "]." + e.Message, e.InnerException); }
            return;
        }
        // Uses an odometer index in which the last dimension advances fastest and carries
        // leftward. A 2x3 array is visited (0,0),(0,1),(0,2),(1,0) and so on, while error paths
        // report the flat position i.
        var idx = new int[rank];
        for (int i = 0; i < a.Length; i++)
        {
            try { WriteValue(a.GetValue(idx)); }
            catch (SaveException e) { throw new SaveException("[" + i + "]." + e.Message, e.InnerException); }
            for (int d = rank - 1; d >= 0; d--) { if (++idx[d] < a.GetLength(d)) break; idx[d] = 0; }
        }
    }

    private static void SortCanonical(List<object?> keys) => keys.Sort((x, y) =>
    {
        // Strings compare ordinally and same-type IComparable values use CompareTo. Anything else,
        // including mixed types and null, falls back to an ordinal comparison of ToString.
        if (x is string sx && y is string sy) return string.CompareOrdinal(sx, sy);
        if (x is IComparable c && x.GetType() == y?.GetType()) return c.CompareTo(y);
        return string.CompareOrdinal(x?.ToString(), y?.ToString());
    });
}
