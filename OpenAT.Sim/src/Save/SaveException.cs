namespace OpenAT.Sim.Save;

/// <summary>A save or load failed; the message leads with the path of the field concerned.</summary>
public sealed class SaveException : Exception
{
	public SaveException(string message) : base(message) { }
	public SaveException(string message,Exception inner) : base(message,inner) { }
}
