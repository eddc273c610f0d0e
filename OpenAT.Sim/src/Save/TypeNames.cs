using System;
using System.Collections.Generic;
using System.Text;

namespace OpenAT.Sim.Save;

/// <summary>
/// Full name of a type in a form Resolve() can invert, including generic instantiations that have no type name token.
/// Both directions are cached under a lock of their own.
/// </summary>
internal static class TypeNames {
	/// <summary>
	/// Separate from the SaveTypes lock, so these calls never wait on it.
	/// </summary>
	static readonly object Lock=new object();
	static readonly Dictionary<Type,string> Names=new Dictionary<Type,string>();
	static readonly Dictionary<string,Type> Types=new Dictionary<string,Type>();

	public static string Of(Type t) {
		lock(Lock) {
			string name;
			if(Names.TryGetValue(t,out name)) return name;
			StringBuilder sb=new StringBuilder();
			Append(sb,t);
			name=sb.ToString();
			Names[t]=name;
			return name;
		}
	}

	static void Append(StringBuilder sb,Type t) {
		if(t.IsArray) {
			Append(sb,t.GetElementType());
			// Rank 1 gives "[]", rank 3 gives "[,,]"; Parse counts the commas back.
			sb.Append('[').Append(',',t.GetArrayRank()-1).Append(']');
			return;
		}
		if(t.IsGenericType && !t.IsGenericTypeDefinition) {
			Type def=t.GetGenericTypeDefinition();
			// Arguments are written as nested names, such as
			// System.Collections.Generic.List`1<System.Int32>, rather than the framework's
			// assembly-qualified bracket form.
			sb.Append(def.FullName).Append('<');
			Type[] args=t.GetGenericArguments();
			for(int i=0; i<args.Length; i++) {
				if(i>0) sb.Append(',');
				Append(sb,args[i]);
			}
			sb.Append('>');
			return;
		}
		sb.Append(t.FullName ?? t.Name);
	}

	/// <summary>
	/// Inverse of Of(); a name that cannot be resolved gives null. Looks in the core library, then in this assembly, then in any
	/// loaded assembly.
	/// </summary>
	public static Type Resolve(string name) {
		lock(Lock) {
			Type t;
			if(Types.TryGetValue(name,out t)) return t;
			int pos=0;
			t=Parse(name,ref pos);
			// Trailing unread text makes the whole name fail, so "System.Int32>" resolves to null.
			if(pos!=name.Length) t=null;
			// Failed names are cached as null too, so a bad name is parsed only once.
			Types[name]=t;
			return t;
		}
	}

	static Type Parse(string s,ref int pos) {
		int start=pos;
		while(pos<s.Length && s[pos]!='<' && s[pos]!='>' && s[pos]!=',' && s[pos]!='[') pos++;
		string simple=s.Substring(start,pos-start);

		Type t;
		if(pos<s.Length && s[pos]=='<') {
			pos++;
			List<Type> args=new List<Type>();
			do {
				Type arg=Parse(s,ref pos);
				args.Add(arg);
				if(pos>=s.Length) return null;
				if(s[pos]==',') { pos++; continue; }
				if(s[pos]!='>') return null;
				pos++;
				break;
			} while(true);
			Type gen=FindSimple(simple);
			// One unresolved argument fails the whole generic; MakeGenericType rejects arguments
			// breaking constraints.
			if(gen==null || args.Contains(null)) t=null;
			else
				try { t=gen.MakeGenericType(args.ToArray()); } catch(ArgumentException) { t=null; }
		} else
			t=FindSimple(simple);

		while(pos<s.Length && s[pos]=='[') {
			int rank=1;
			pos++;
			while(pos<s.Length && s[pos]==',') { rank++; pos++; }
			if(pos>=s.Length || s[pos]!=']') return null;
			pos++;
			// Brackets are still consumed after a failure so pos reaches the end correctly.
			if(t!=null) t=rank==1?t.MakeArrayType():t.MakeArrayType(rank);
		}
		return t;
	}

	static Type FindSimple(string fullName) {
		Type t=Type.GetType(fullName,false);
		if(t!=null) return t;
		t=typeof(TypeNames).Assembly.GetType(fullName,false);
		if(t!=null) return t;
		foreach(System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies()) {
			// Dynamic assemblies are skipped; lookup errors in one assembly are ignored and the
			// search continues.
			if(asm.IsDynamic) continue;
			try {
				t=asm.GetType(fullName,false);
				if(t!=null) return t;
			} catch(Exception) {
			}
		}
		return null;
	}
}
