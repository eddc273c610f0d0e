using System.Reflection;

namespace OpenAT.Sim.Save;

/// <summary>One saved field of a type: the name written to the save, and the field itself.</summary>
internal sealed class SaveField {
	public readonly string Name;
	public readonly FieldInfo Info;
	public SaveField(string name,FieldInfo info) { Name=name; Info=info; }
}
