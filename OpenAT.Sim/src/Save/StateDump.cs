/*
 * Writes a world as "path = value" lines. It covers the world's options, its saved fields and,
 * with machinery, its rules and systems. Each value's kind comes from SaveTypes, and the code
 * recurses into objects, arrays and collections. A reference object that is reached again prints
 * as a "#n" back-reference, so shared objects and cycles are written only once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using OpenAT.Sim.Core;

namespace OpenAT.Sim.Save;

/// <summary>
/// Canonical one-line-per-scalar rendering of a world's state, so that two worlds can be compared as strings.
/// Reference targets get sequential ids in first-seen order; values of types the saver skips render as a "<not saved ...>" marker.
/// </summary>
internal sealed class StateDump {
	readonly World _root;
	readonly bool _machinery;
	readonly ContentIndex _content;
	readonly StringBuilder _sb=new StringBuilder();
	/// <summary>
	/// Comparison is by identity, so two equal but distinct objects get separate numbers.
	/// </summary>
	readonly Dictionary<object,int> _ids=new Dictionary<object,int>(RefEq.Instance);

	StateDump(World root,bool machinery) {
		_root=root;
		_machinery=machinery;
		_content=new ContentIndex(root.Data);
		// The world takes id 0. Each new id is the current count, so the first other object gets
		// 1.
		_ids[root]=0;
	}

	public static string Of(World w,bool machinery) {
		StateDump d=new StateDump(w,machinery);
		d.Value("Options",w.Options);
		d.Fields("World",SaveTypes.Get(w.GetType(),machinery),w);
		if(machinery) {
			d.Value("Rules",w.Rules);
			d.Value("Systems",w.Systems);
		}
		return d._sb.ToString();
	}

	void Line(string path,string v) {
		_sb.Append(path).Append(" = ").Append(v).Append('\n');
	}

	void Fields(string path,SaveType st,object o) {
		for(int i=0; i<st.Fields.Length; i++) {
			SaveField f=st.Fields[i];
			Value(path+"."+f.Name,f.Info.GetValue(o));
		}
	}

	void Value(string path,object v) {
		if(v==null) { Line(path,"null"); return; }
		if(ReferenceEquals(v,_root)) { Line(path,"<world>"); return; }

		Type t=v.GetType();
		if(t.IsEnum) { Line(path,t.Name+"."+((Enum)v)); return; }

		string s=v as string;
		if(s!=null) { Line(path,"\""+s+"\""); return; }

		// The round-trip format with invariant culture keeps the text exact and the same under any
		// current culture.
		if(v is double) { Line(path,((double)v).ToString("R",CultureInfo.InvariantCulture)); return; }
		if(v is float) { Line(path,((float)v).ToString("R",CultureInfo.InvariantCulture)); return; }
		if(t.IsPrimitive || v is decimal || v is DateTime) { Line(path,Convert.ToString(v,CultureInfo.InvariantCulture)); return; }

		SaveType st=SaveTypes.Get(t,_machinery);
		if(st.Kind==TypeKind.Skip) { Line(path,"<not saved "+t.Name+">"); return; }
		if(st.Kind==TypeKind.TypeValue) { Line(path,"typeof("+TypeNames.Of((Type)v)+")"); return; }
		if(st.Kind==TypeKind.Unsupported) { Line(path,"<unsupported "+t.FullName+">"); return; }
		// Structs are expanded in place without an id, because each boxed read is a new object and
		// identity would mean nothing.
		if(st.Kind==TypeKind.Struct) { Fields(path,st,v); return; }

		int id;
		if(_ids.TryGetValue(v,out id)) { Line(path,"#"+id); return; }
		IContent content=v as IContent;
		// Content registered in the world's data is named by its Id and is neither numbered nor
		// expanded.
		if(content!=null && _content.IsRegistered(v)) { Line(path,"content "+t.Name+" "+content.Id); return; }
		// The id is stored before the children are visited, so a cycle comes back as a reference.
		// With A.b=B and B.a=A, A prints "#1 A", A.b prints "#2 B" and A.b.a prints "#1".
		id=_ids.Count;
		_ids[v]=id;

		switch(st.Kind) {
		case TypeKind.Object:
			Line(path,"#"+id+" "+t.Name);
			Fields(path,st,v);
			break;
		case TypeKind.Array: {
			Array a=(Array)v;
			Line(path,"#"+id+" "+t.Name+" length "+a.Length);
			int index=0;
			// A multi-dimensional array is walked in storage order with one running index, so a
			// 2x2 array gives [0] to [3].
			foreach(object item in a) Value(path+"["+index+++"]",item);
			break;
		}
		case TypeKind.Dictionary: {
			IDictionary dict=(IDictionary)v;
			Line(path,"#"+id+" dictionary count "+dict.Count);
			List<object> keys=new List<object>();
			foreach(DictionaryEntry e in dict) keys.Add(e.Key);
			// Keys are sorted by their invariant text with ordinal comparison, so the output does
			// not depend on the dictionary's internal order.
			keys.Sort(delegate(object x,object y) {
				return string.CompareOrdinal(Convert.ToString(x,CultureInfo.InvariantCulture),Convert.ToString(y,CultureInfo.InvariantCulture));
			});
			foreach(object k in keys)
				Value(path+"["+Convert.ToString(k,CultureInfo.InvariantCulture)+"]",dict[k]);
			break;
		}
		default: {
			List<object> items=new List<object>();
			// Lists, hash sets, queues and stacks are copied first so the count can lead, and then
			// print in enumeration order.
			foreach(object item in (IEnumerable)v) items.Add(item);
			Line(path,"#"+id+" "+t.Name+" count "+items.Count);
			for(int i=0; i<items.Count; i++) Value(path+"["+i+"]",items[i]);
			break;
		}
		}
	}
}
