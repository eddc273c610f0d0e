namespace OpenAT.View.Screens
{
    /// <summary>The pages of the <see cref="OptionsScreen"/> board.</summary>
    public enum OptionsPage
    {
        Start,
        Load,
        Save,
        Sound,
        Graphics,
        Extras,
        Other,
        PadButtons,
        LeaveGame,
    }
}
