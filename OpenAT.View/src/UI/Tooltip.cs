using OpenAT.View.Render;
using UnityEngine;

namespace OpenAT.View.UI;

/// <summary>Toolbox tooltips (tool.std [Tool]) — the rounded box next to the cursor. Appears after 0.6s of hover on one
/// object and hides after 5s; F1 forces it on instantly and overrides the timeout.</summary>
public sealed class Tooltip
{
    /// <summary>
    /// An id change, or a label text change, counts as a new hover and restarts the 0.6 s delay.
    /// </summary>
    private int _id, _lastId;          // 0 none, >0 tool.std tip id, <0 a mouse-area label (text below)
    private string _text, _lastText; // mouse-area label; null for toolbox tips
    private float _since;
    private bool _forced;

    public void BeginFrame() { _lastId = _id; _lastText = _text; _id = 0; _text = null; }
    public void Set(int toolId) { _id = toolId; _text = null; }
    /// <summary>Label tooltip for a mouse area.</summary>
    public void Set(string text) { _id = text == null ? 0 : -1; _text = text; }
    /// <summary>Click dismissal: hides the tip while the mouse stays on the same object.</summary>
    public void HideNow() { _since = -8; _forced = false; }
    /// <summary>F1: forces the tip of the current object up instantly (and keeps it past the 5s timeout).</summary>
    public void ShowNow() { _forced = true; _since = 0.6f; }

    /// <summary>Draws a label in the tooltip box near the mouse, kept inside the screen horizontally.</summary>
    public static void DrawBox(Screen2D s, UiKit kit, Vector2Int mouse, string text)
    {
        var f = kit.BigGrey;
        // Width is rounded up to whole 28-px segments plus 2; for example a text width of 100
        // gives (100 + 43) / 28 = 5, so 5 × 28 + 2 = 142.
        int width = (f.Measure(text) + 16 + 27) / 28 * 28 + 2; // segments + the 2-px cap overlap
        int x = mouse.x + 16 - width / 2, y;
        int my = s.Height - 41;
        // The box normally sits 32 px below the mouse and flips above when it would run into the
        // bottom 28 px.
        if (mouse.y < my) { y = mouse.y + 32; if (y + 28 > s.Height - 28) y = mouse.y - 32; }
        else { y = Mathf.Min(mouse.y, s.Height - 28); // near the bottom: tip beside the mouse
            x = mouse.x + 32 + width < s.Width - 10 ? mouse.x + 32 : mouse.x - 5 - width; }
        x = Mathf.Clamp(x, 2, s.Width - 1 - width);
        var tex1 = kit.WhiteTrans("gli/glstd.gli", "TOOLTIP1");
        var tex2 = kit.WhiteTrans("gli/glstd.gli", "TOOLTIP2");
        var tex3 = kit.WhiteTrans("gli/glstd.gli", "TOOLTIP3");
        s.Draw(tex1, x, y);
        for (int dx = x + 28; dx < x + width - 28; dx += 28)
            s.Draw(tex2, dx, y, new RectInt(0, 0, Mathf.Min(28, x + width - 28 - dx), 27), Color.white);
        s.Draw(tex3, x + width - 28, y);
        f.Draw(s, x + width / 2, y + (27 - f.LineHeight) / 2 + 1, text, TextAlign.Center);
    }

    public void Draw(Screen2D s, UiKit kit, Vector2Int mouse)
    {
        if (_id != _lastId || _text != _lastText)
        {
            _since = 0; _forced = false; // fresh hover: no tip yet (and F1 doesn't carry over)
        }
        else _since += Time.unscaledDeltaTime;
        if (_id == 0 || (!_forced && (_since < 0.6f || _since > 5))) return;
        var text = _id > 0 ? kit.Assets.StdText.Get("Tool", _id) : _text;
        if (string.IsNullOrEmpty(text)) return;
        DrawBox(s, kit, mouse, text);
    }
}

/// <summary>An 8-step screenshot dissolve into the new room. 8 × 50 ms ≈ 0.4 s; a new fade mid-dissolve simply restarts
/// from the fresh snapshot.</summary>
public sealed class Crossfade
{
    public bool Enabled = true;
    public const int Steps = 8;
    public const float StepSeconds = 0.05f;
    private RenderTexture _snap;
    private float _t = -1;

    public bool Running => _t >= 0;

    public void Start(Screen2D s)
    {
        if (!Enabled || s.Target == null) return;
        var target = s.Target;
        if (_snap == null || _snap.width != target.width || _snap.height != target.height)
        {
            // The old snapshot is released and destroyed before being replaced, so a resolution
            // change does not keep a stale texture alive.
            if (_snap != null) { _snap.Release(); Object.Destroy(_snap); }
            _snap = new RenderTexture(target.width, target.height, 0, target.format)
            {
                filterMode = FilterMode.Point,
                name = "OpenAT fade" };
            _snap.Create();
        }
        Graphics.CopyTexture(target, _snap);
        _t = 0;
    }

    /// <summary>Draws the fading snapshot over the new frame; stops when the steps are done or the resolution changed.</summary>
    public void Draw(Screen2D s, float dt)
    {
        if (_t < 0 || _snap == null) return;
        int step = (int)(_t / StepSeconds);
        if (step >= Steps || _snap.width != s.Target.width) { _t = -1; return; } // resolution changed: drop
        // The weight falls from 255·8/9 = 226 at step 0 to 255/9 = 28 at step 7, so the snapshot
        // never appears at full opacity.
        byte weight = (byte)(255 * (Steps - step) / (Steps + 1));
        // The source rect has a negative height, which flips the snapshot vertically as it is
        // drawn.
        s.DrawScaled(_snap, new Rect(0, 0, s.Width, s.Height), new Rect(0, _snap.height, _snap.width, -_snap.height),
            new Color32(255, 255, 255, weight));
        // Dt is capped at one step, so a long frame cannot skip dissolve steps.
        _t += Mathf.Min(dt, StepSeconds);
    }
}
