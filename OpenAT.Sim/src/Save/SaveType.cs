using System.Reflection;

namespace OpenAT.Sim.Save;

/// <summary>
/// How one type is saved: its kind and, for objects and structs, the fields written, in a fixed
/// order. Built once per type and mode by SaveTypes.Get.
/// </summary>
internal sealed class SaveType {
	public readonly Type Type;
	public readonly TypeKind Kind;
	/// <summary>
	/// Objects and structs: every instance field, public or not, base class first and then in
	/// declaration order, minus the fields SaveTypes.IsSkippedField leaves out. Empty for other kinds.
	/// </summary>
	public readonly SaveField[] Fields;
	/// <summary>An array of primitive values (int, byte, double...), written as one block.</summary>
	public readonly bool PrimitiveElements;

	public SaveType(Type t,bool machinery) {
		Type=t;
		Kind=SaveTypes.KindOf(t,machinery);
		if(Kind==TypeKind.Array) {
			Type e=t.GetElementType();
			PrimitiveElements=e.IsPrimitive && e!=typeof(IntPtr) && e!=typeof(UIntPtr);
		}
		Fields=Kind==TypeKind.Object || Kind==TypeKind.Struct ? CollectFields(t,machinery) : new SaveField[0];
	}

	static SaveField[] CollectFields(Type t,bool machinery) {
		var chain=new List<Type>();
		for(Type x=t; x!=null && x!=typeof(object) && x!=typeof(ValueType); x=x.BaseType) chain.Add(x);
		chain.Reverse();
		var list=new List<SaveField>();
		var names=new HashSet<string>(StringComparer.Ordinal);
		foreach(Type x in chain) {
			FieldInfo[] fs=x.GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);
			// GetFields gives no promised order; the metadata token is the declaration order.
			Array.Sort(fs,(a,b) => a.MetadataToken.CompareTo(b.MetadataToken));
			foreach(FieldInfo f in fs) {
				if(SaveTypes.IsSkippedField(f,machinery)) continue;
				string name=PlainName(f.Name);
				// A base class field hidden by one of the same name keeps its class in front.
				if(!names.Add(name)) { name=x.Name+"."+name; names.Add(name); }
				list.Add(new SaveField(name,f));
			}
		}
		return list.ToArray();
	}

	/// <summary>An auto-property's hidden field "&lt;Id&gt;k__BackingField" is saved as "Id".</summary>
	static string PlainName(string n) {
		if(n.Length>0 && n[0]=='<') {
			int end=n.IndexOf('>');
			if(end>1) return n.Substring(1,end-1);
		}
		return n;
	}
}
