/*
 * Sorts types and fields for the saver. IsSkipped decides whether a type is left out and follows
 * array, collection and dictionary element types. IsSkippedField applies that test to a field's
 * declared type, and KindOf assigns the remaining types a save kind. Saves with rule and system
 * machinery use one exclusion list and one pair of caches, saves without it use the others, and
 * one lock guards them all.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using OpenAT.Formats;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Hall;

namespace OpenAT.Sim.Save;

/// <summary>
/// Decides which types and fields the saver writes and how they are written.
/// Results are cached per type, once for saves with machinery and once for saves without it.
/// </summary>
public static class SaveTypes {
	static readonly object Lock=new object();
	// skipped when the machinery is not saved
	static readonly List<Type> Excluded=new List<Type> {
		typeof(GameData),
		typeof(Registry<>),
		typeof(RuleSet),
		typeof(SimPipeline),
		typeof(EventBus),
		typeof(Delegate),
		typeof(ISimSystem),
		typeof(IRule),
		typeof(ISetupStep),
		typeof(TextResource),
		typeof(HallData),
		typeof(HallLayout),
		typeof(CityDistanceCache),
	};
	// skipped even when the machinery is saved
	static readonly List<Type> AlwaysExcluded=new List<Type> {
		typeof(GameData),
		typeof(Registry<>),
		typeof(EventBus),
		typeof(Delegate),
		typeof(ISetupStep),
		typeof(TextResource),
		typeof(HallData),
		typeof(HallLayout),
		typeof(CityDistanceCache),
	};
	static readonly Dictionary<Type,SaveType> Cache=new Dictionary<Type,SaveType>();
	static readonly Dictionary<Type,SaveType> CacheMachinery=new Dictionary<Type,SaveType>();
	/// <summary>
	/// Stores IsSkipped answers. An entry can hold a provisional false while its own answer is
	/// still being computed.
	/// </summary>
	static readonly Dictionary<Type,bool> SkipCache=new Dictionary<Type,bool>();
	static readonly Dictionary<Type,bool> SkipCacheMachinery=new Dictionary<Type,bool>();

	/// <summary>Leaves a type out of every save from now on; all cached results are dropped.</summary>
	public static void Exclude(Type t) {
		lock(Lock) {
			if(!Excluded.Contains(t)) Excluded.Add(t);
			if(!AlwaysExcluded.Contains(t)) AlwaysExcluded.Add(t);
			// Every cache is cleared because each cached answer depends on the exclusion lists.
			Cache.Clear();
			CacheMachinery.Clear();
			SkipCache.Clear();
			SkipCacheMachinery.Clear();
		}
	}

	internal static SaveType Get(Type t,bool machinery) {
		lock(Lock) {
			Dictionary<Type,SaveType> cache=machinery ? CacheMachinery : Cache;
			SaveType st;
			if(!cache.TryGetValue(t,out st))
				cache[t]=st=new SaveType(t,machinery);
			return st;
		}
	}

	internal static bool IsSkipped(Type t,bool machinery) {
		lock(Lock) {
			Dictionary<Type,bool> cache=machinery ? SkipCacheMachinery : SkipCache;
			bool skipped;
			if(cache.TryGetValue(t,out skipped)) return skipped;
			cache[t]=false;		// a type that contains itself is not skipped on that account
			skipped=ComputeSkipped(t,machinery);
			cache[t]=skipped;
			return skipped;
		}
	}

	static bool ComputeSkipped(Type t,bool machinery) {
		// Arrays and the four listed collections take their element type's answer, so EventBus[]
		// and List<EventBus> are both skipped.
		if(t.IsArray) return IsSkipped(t.GetElementType(),machinery);
		if(t.IsGenericType && !t.IsGenericTypeDefinition) {
			Type def=t.GetGenericTypeDefinition();
			if(def==typeof(List<>) || def==typeof(HashSet<>) || def==typeof(Queue<>) || def==typeof(Stack<>))
				return IsSkipped(t.GetGenericArguments()[0],machinery);
			if(def==typeof(Dictionary<,>)) {
				Type[] args=t.GetGenericArguments();
				// A dictionary is judged by its value type alone: Dictionary<int,EventBus> is
				// skipped, while Dictionary<EventBus,int> and Dictionary<int,object> are not.
				return IsSkipped(args[1],machinery) && args[1]!=typeof(object);
			}
		}
		// The attribute is looked up on this type only, because inherit is false, so a subclass of
		// a marked type is not skipped through it.
		if(t.IsDefined(typeof(NotSavedAttribute),false)) return true;
		// With machinery the shorter list is used, so RuleSet, SimPipeline, ISimSystem and IRule
		// types are kept in that case.
		foreach(Type x in machinery ? AlwaysExcluded : Excluded) {
			// An open generic entry such as Registry<> matches every instantiation through its
			// definition, which IsAssignableFrom cannot do.
			if(x.IsGenericTypeDefinition) {
				if(t.IsGenericType && t.GetGenericTypeDefinition()==x) return true;
				continue;
			}
			// Closed entries also match subclasses and implementers, so every delegate type
			// matches through Delegate.
			if(x.IsAssignableFrom(t)) return true;
		}
		return false;
	}

	internal static bool IsSkippedField(FieldInfo f,bool machinery) {
		// A field marked NotSaved or NonSerialized is left out whatever its type.
		if(f.IsDefined(typeof(NotSavedAttribute),false) || f.IsNotSerialized) return true;
		Type ft=f.FieldType;
		if(ft.IsPointer || ft.IsByRef) return true;
		// A field declared as object is never skipped by its type; the value's own runtime type
		// decides, as StateDump does.
		return ft!=typeof(object) && IsSkipped(ft,machinery);
	}

	internal static TypeKind KindOf(Type t,bool machinery) {
		if(IsSkipped(t,machinery)) return TypeKind.Skip;
		if(t==typeof(string)) return TypeKind.String;
		if(t.IsEnum) return TypeKind.Enum;
		if(t.IsPrimitive || t==typeof(decimal)) {
			// IntPtr and UIntPtr count as primitive in reflection but are marked unsupported.
			if(t==typeof(IntPtr) || t==typeof(UIntPtr)) return TypeKind.Unsupported;
			return TypeKind.Primitive;
		}
		if(t==typeof(DateTime)) return TypeKind.DateTime;
		if(typeof(Type).IsAssignableFrom(t)) return TypeKind.TypeValue;
		if(t.IsArray) return TypeKind.Array;
		if(t.IsGenericType) {
			Type def=t.GetGenericTypeDefinition();
			if(def==typeof(List<>)) return TypeKind.List;
			if(def==typeof(Dictionary<,>)) return TypeKind.Dictionary;
			if(def==typeof(HashSet<>)) return TypeKind.HashSet;
			if(def==typeof(Queue<>)) return TypeKind.Queue;
			if(def==typeof(Stack<>)) return TypeKind.Stack;
			if(def==typeof(Nullable<>)) return TypeKind.Unsupported;
		}
		if(t.IsPointer || t.IsByRef || t.IsAbstract || t.IsInterface) return TypeKind.Unsupported;
		string ns=t.Namespace ?? "";
		// Any other type in a System namespace is unsupported. This check comes after the array
		// and collection cases, so those still pass.
		if(ns=="System" || ns.StartsWith("System.",StringComparison.Ordinal)) {
			// key/value pairs and value tuples are the only framework types saved field by field
			bool pair=t.IsValueType && t.IsGenericType &&
				(t.GetGenericTypeDefinition()==typeof(KeyValuePair<,>) || t.FullName.StartsWith("System.ValueTuple`",StringComparison.Ordinal));
			if(!pair) return TypeKind.Unsupported;
		}
		return t.IsValueType ? TypeKind.Struct : TypeKind.Object;
	}
}
