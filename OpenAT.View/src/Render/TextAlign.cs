namespace OpenAT.View.Render;

/// <summary>Where a text line sits against the x it is drawn at: starting there, ending
/// there, or centred on it.</summary>
public enum TextAlign
{
    Left,
    Right,
    Center,
}
