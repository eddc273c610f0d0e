using System.Collections;
using System.Globalization;
using System.Reflection;

namespace OpenAT.Sim.Save;

/// <summary>
/// Reads back what <see cref="GraphWriter"/> wrote, into a world built fresh for the same game
/// data, so its machinery (rules, systems, events) is the world's own.
///
///  1. Types are read in the order the writer first used them; a type or field that no longer
///     exists is read and dropped, so the stream stays aligned.
///  2. Objects take ids in the order the writer gave them; Ref records point back into that list.
///  3. An object, array or collection that the fresh world already holds in that place (built by
///     its constructor) is filled in place, so whatever captured it keeps seeing the loaded state.
/// </summary>
internal sealed class GraphReader
{
    private sealed class TypeEntry
    {
        public string Name = "";
        /// <summary>The type today, or null when it is gone or is no longer saved the same way.</summary>
        public Type? Type;
        /// <summary>Per saved field, the field today (null when gone).</summary>
        public SaveField?[] Fields = new SaveField?[0];
    }

    private readonly ByteReader _in;
    private readonly World _root;
    private readonly bool _machinery;
    private readonly ContentIndex _content;
    private readonly List<object?> _objects = new();
    private readonly HashSet<object> _filled = new(RefEq.Instance);
    private readonly List<TypeEntry> _types = new();
    private readonly List<ISaveHooks> _hooks = new();

    public GraphReader(ByteReader i, World root, bool machinery = false)
    {
        _in = i; _root = root; _machinery = machinery;
        _content = new ContentIndex(root.Data);
        Register(root);                  // id 0, as in the writer
    }

    public void ReadRoot()
    {
        if ((Tag)_in.Byte() != Tag.Object) throw new SaveException("no world in the save");
        var e = ReadType();
        if (e.Type != _root.GetType()) throw new SaveException("the save holds a " + e.Name + ", not a world");
        ReadFields(e, _root);
        // Everything is read before any hook runs; the root's own hook comes last.
        foreach (var h in _hooks) h.OnAfterLoad(_root);
        ((ISaveHooks)_root).OnAfterLoad(_root);
    }

    private void Register(object? o)
    {
        _objects.Add(o);
        if (o != null) _filled.Add(o);
    }

    private TypeEntry ReadType()
    {
        int id = _in.Int();
        if (id < _types.Count) return _types[id];
        if (id != _types.Count) throw new SaveException("bad type index " + id);
        var e = new TypeEntry { Name = _in.Str() };
        var kind = (TypeKind)_in.Byte();
        _types.Add(e);
        var t = TypeNames.Resolve(e.Name);
        SaveType? st = t != null ? SaveTypes.Get(t, _machinery) : null;
        // A type now saved another way (or not at all) reads as dropped.
        if (st != null && st.Kind == kind) e.Type = t;
        if (kind == TypeKind.Object || kind == TypeKind.Struct)
        {
            e.Fields = new SaveField?[_in.Int()];
            for (int i = 0; i < e.Fields.Length; i++)
            {
                string name = _in.Str();
                if (e.Type != null) e.Fields[i] = Array.Find(st!.Fields, f => f.Name == name);
            }
        }
        return e;
    }

    private void ReadFields(TypeEntry e, object? o)
    {
        foreach (var f in e.Fields)
        {
            var fi = o != null ? f?.Info : null;
            try
            {
                var v = ReadValue(fi?.GetValue(o));
                if (fi != null && Fit(v, fi.FieldType, out var c)) fi.SetValue(o, c);
            }
            catch (SaveException ex) { throw new SaveException((f?.Name ?? "?") + "." + ex.Message, ex.InnerException); }
        }
    }

    /// <summary>The object already in place, when it can take the record: same type, not yet
    /// filled from another record, and no registered content.</summary>
    private object? Reuse(object? existing, Type t)
        => existing != null && existing.GetType() == t && !_filled.Contains(existing) && !_content.IsRegistered(existing)
            ? existing : null;

    private static object Create(Type t)
    {
        // A parameterless constructor sets up what the save leaves out ([NotSaved] fields).
        var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
        return ctor != null ? ctor.Invoke(null) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
    }

    /// <summary>Whether a read value can go into a place of type <paramref name="t"/>; numbers and
    /// enums whose type changed are converted.</summary>
    private static bool Fit(object? v, Type t, out object? c)
    {
        c = v;
        if (v == null) return !t.IsValueType;
        if (t.IsInstanceOfType(v)) return true;
        try
        {
            if (t.IsEnum && (v is Enum || v.GetType().IsPrimitive)) { c = Enum.ToObject(t, Convert.ToInt64(v, CultureInfo.InvariantCulture)); return true; }
            if (t.IsPrimitive && v is IConvertible && (v is Enum || v.GetType().IsPrimitive))
            {
                c = Convert.ChangeType(v is Enum ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : v, t, CultureInfo.InvariantCulture);
                return true;
            }
        }
        catch (OverflowException) { }
        return false;
    }

    private static object? Default(Type? t) => t != null && t.IsValueType ? Activator.CreateInstance(t) : null;

    /// <summary>Decode one value; <paramref name="existing"/> is what its place holds now.</summary>
    private object? ReadValue(object? existing)
    {
        var tag = (Tag)_in.Byte();
        switch (tag)
        {
            case Tag.Null:    return null;
            case Tag.False:   return false;
            case Tag.True:    return true;
            case Tag.I8:      return (sbyte)_in.Var();
            case Tag.U8:      return (byte)_in.UVar();
            case Tag.I16:     return (short)_in.Var();
            case Tag.U16:     return (ushort)_in.UVar();
            case Tag.I32:     return (int)_in.Var();
            case Tag.U32:     return (uint)_in.UVar();
            case Tag.I64:     return _in.Var();
            case Tag.U64:     return _in.UVar();
            case Tag.Char:    return (char)_in.UVar();
            case Tag.F32:     return BitConverter.Int32BitsToSingle(unchecked((int)_in.Fixed32()));
            case Tag.F64:     return BitConverter.Int64BitsToDouble(unchecked((long)_in.Fixed64()));
            case Tag.String:  return _in.Str();
            case Tag.Decimal:
            {
                var bits = new int[4];
                for (int i = 0; i < bits.Length; i++) bits[i] = unchecked((int)_in.Fixed32());
                return new decimal(bits);
            }
            case Tag.DateTime:
            {
                long ticks = _in.Var();
                return new DateTime(ticks, (DateTimeKind)_in.Byte());
            }
            case Tag.Enum:
            {
                var e = ReadType();
                long v = _in.Var();
                return e.Type != null ? Enum.ToObject(e.Type, v) : null;
            }
            case Tag.TypeValue: return TypeNames.Resolve(_in.Str());
            case Tag.Ref:
            {
                int id = _in.Int();
                if (id >= _objects.Count) throw new SaveException(" bad reference #" + id);
                return _objects[id];
            }
            case Tag.Content:
            {
                var e = ReadType();
                int id = checked((int)_in.Var());
                return e.Type != null ? _content.Resolve(e.Type, id) : null;
            }
            case Tag.Struct:
            {
                // Inline and without an id, like the writer.
                var e = ReadType();
                object? o = e.Type == null ? null : Activator.CreateInstance(e.Type);
                ReadFields(e, o);
                return o;
            }
            case Tag.Object:
            {
                var e = ReadType();
                object? o = e.Type == null ? null : Reuse(existing, e.Type) ?? Create(e.Type);
                Register(o);
                if (o is ISaveHooks h) _hooks.Add(h);
                ReadFields(e, o);
                return o;
            }
            case Tag.Array: return ReadArray(existing);
            case Tag.List:
            {
                var e = ReadType();
                int n = _in.Int();
                var l = e.Type == null ? null : (IList)(Reuse(existing, e.Type) ?? Create(e.Type));
                l?.Clear();
                Register(l);
                var et = e.Type?.GetGenericArguments()[0];
                for (int i = 0; i < n; i++)
                    try
                    {
                        var v = ReadValue(null);
                        if (l != null) l.Add(Fit(v, et!, out var c) ? c : Default(et));
                    }
                    catch (SaveException ex) { throw new SaveException("[" + i + "]." + ex.Message, ex.InnerException); }
                return l;
            }
            case Tag.Dictionary:
            {
                var e = ReadType();
                int n = _in.Int();
                var d = e.Type == null ? null : (IDictionary)(Reuse(existing, e.Type) ?? Create(e.Type));
                d?.Clear();
                Register(d);
                var args = e.Type?.GetGenericArguments();
                for (int i = 0; i < n; i++)
                {
                    var k = ReadValue(null);
                    object? v;
                    try { v = ReadValue(null); }
                    catch (SaveException ex) { throw new SaveException("[" + k + "]." + ex.Message, ex.InnerException); }
                    // A pair whose key is gone is dropped; a value that no longer fits takes its
                    // type's default.
                    if (d != null && k != null && Fit(k, args![0], out var kc))
                        d[kc!] = Fit(v, args[1], out var vc) ? vc : Default(args[1]);
                }
                return d;
            }
            case Tag.HashSet:
            case Tag.Queue:
            case Tag.Stack:
            {
                var e = ReadType();
                int n = _in.Int();
                var o = e.Type == null ? null : Reuse(existing, e.Type) ?? Create(e.Type);
                Register(o);
                var items = new List<object?>(Math.Min(n, 1024));
                for (int i = 0; i < n; i++)
                    try { items.Add(ReadValue(null)); }
                    catch (SaveException ex) { throw new SaveException("[" + i + "]." + ex.Message, ex.InnerException); }
                if (o == null) return null;
                var t = e.Type!;
                var et = t.GetGenericArguments()[0];
                t.GetMethod("Clear", Type.EmptyTypes)!.Invoke(o, null);
                // A stack enumerates from its top, so it is pushed back bottom first.
                if (tag == Tag.Stack) items.Reverse();
                var add = t.GetMethod(tag == Tag.HashSet ? "Add" : tag == Tag.Queue ? "Enqueue" : "Push", new[] { et })!;
                foreach (var x in items) add.Invoke(o, new[] { Fit(x, et, out var c) ? c : Default(et) });
                return o;
            }
            default: throw new SaveException(" bad tag " + (byte)tag + " at " + (_in.Position - 1));
        }
    }

    private Array? ReadArray(object? existing)
    {
        var e = ReadType();
        int rank = _in.Int();
        var len = new int[rank];
        for (int d = 0; d < rank; d++) len[d] = _in.Int();
        var et = e.Type?.GetElementType();
        Array? a = null;
        if (et != null && e.Type!.GetArrayRank() == rank)
        {
            a = existing as Array;
            if (Reuse(a, e.Type) == null || !SameLengths(a!, len)) a = Array.CreateInstance(et, len);
        }
        Register(a);
        if (_in.Byte() == 1)
        {
            // A block of another size (the element type changed) is skipped and leaves zeros.
            bool primitive = a != null && SaveTypes.Get(e.Type!, _machinery).PrimitiveElements;
            if (!_in.Block(primitive ? a : null, primitive ? System.Buffer.ByteLength(a!) : 0) && a != null)
                Array.Clear(a);
            return a;
        }
        int count = 1;
        foreach (int l in len) count = checked(count * l);
        var idx = new int[rank];
        // Row-major, last index fastest, as the writer walks it.
        for (int i = 0; i < count; i++)
        {
            try
            {
                var v = ReadValue(a?.GetValue(idx));
                if (a != null) a.SetValue(Fit(v, et!, out var c) ? c : Default(et), idx);
            }
            catch (SaveException ex) { throw new SaveException("[" + i + "]." + ex.Message, ex.InnerException); }
            for (int d = rank - 1; d >= 0; d--) { if (++idx[d] < len[d]) break; idx[d] = 0; }
        }
        return a;
    }

    private static bool SameLengths(Array a, int[] len)
    {
        if (a.Rank != len.Length) return false;
        for (int d = 0; d < len.Length; d++) if (a.GetLength(d) != len[d]) return false;
        return true;
    }
}
