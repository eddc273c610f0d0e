using UnityEngine;

namespace OpenAT.View.Render;

/// <summary>A font the screens draw with, whether at its own size or scaled.</summary>
public interface IFont
{
    /// <summary>Width of the text in pixels.</summary>
    int Measure(string s);
    int Draw(Screen2D s, int x, int y, string text, TextAlign align = TextAlign.Left);
    /// <summary>Word-wrapped text in the box; returns the height used.</summary>
    int DrawBlock(Screen2D s, RectInt box, string text, Color32 tint,
        TextAlign align = TextAlign.Left, bool measureOnly = false);
}
