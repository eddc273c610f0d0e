/*
 * Collects a number from typed digits or clicks on key areas of the calculator picture and hands
 * it to the OK callback, or fires the cancel callback. Open resets the value and stores the screen
 * position and both callbacks. Update turns typed digits, Enter, Backspace/Delete, Escape and left
 * clicks into Press calls. Press plays the key sound, remembers the key for its pressed picture,
 * and then changes the value or closes. Draw shows the body, the pressed key while its time lasts,
 * and the value built from digit sprites. The Keys table gives each key's offset from the
 * calculator's top-left, and the target, hit-test and drawing loops all read it.
 */
using System;
using UnityEngine;
using OpenAT.View.Boot;
using OpenAT.View.Render;

namespace OpenAT.View.UI.Menus;

/// <summary>The on-screen calculator: digit keys, C clears, X cancels, OK hands the value over.
/// Digits are added while the value is below 10 000 000. Sound "calc.raw" per keypress; the
/// pressed key keeps its pressed picture for 300 ms.</summary>
public sealed class Calculator
{
    private const string Lib = "gli/rechner.gli";
    public GameApp? App;
    public long Value;
    public bool IsOpen { get; private set; }
    private Vector2Int _pos;
    private Action<long>? _ok;
    private Action? _cancel;
    private string? _pressedKey;
    /// <summary>
    /// Time.unscaledTime deadline for the pressed picture; unscaled time keeps the 300 ms
    /// independent of Time.timeScale.
    /// </summary>
    private float _pressedUntil;

    public void Open(Vector2Int screenPos, Action<long> onOk, Action? onCancel = null)
    {
        IsOpen = true;
        Value = 0;
        _pos = screenPos;
        _ok = onOk;
        _cancel = onCancel;
    }

    /// <summary>Closes without handing the value over and calls the cancel callback, if any.</summary>
    public void Cancel()
    {
        if (!IsOpen)
            return;
        IsOpen = false;
        // The callbacks are cleared before the call, so a callback that calls Open again keeps the
        // new callbacks, and a repeated Cancel returns early.
        var cancel = _cancel;
        _cancel = null;
        _ok = null;
        cancel?.Invoke();
    }

    private void Press(string key)
    {
        App!.Audio.Play("SOUND/calc.raw");
        _pressedKey = key;
        _pressedUntil = Time.unscaledTime + 0.3f;
        switch (key)
        {
            case "OK":
                IsOpen = false;
                var ok = _ok;
                _ok = null;
                _cancel = null;
                ok?.Invoke(Value);
                break;
            case "X":
                Cancel();
                break;
            case "C":
                Value = 0;
                break;
            default:
                // The guard caps the value at 8 digits: 9,999,999 becomes 99,999,999, after which
                // no digit is added. This matches the 8 digits Draw shows.
                if (Value < 10000000)
                    Value = Value * 10 + (key[0] - '0');
                break;
        }
    }

    /// <summary>
    /// The OK key is about double width.
    /// </summary>
    private static Vector2Int KeySize(string k) => k == "OK" ? new Vector2Int(61, 22) : new Vector2Int(29, 19);
    private static readonly (string K, int X, int Y)[] Keys =
    {
        ("7", 6, 65), ("8", 36, 65), ("9", 66, 65),
        ("4", 6, 85), ("5", 36, 85), ("6", 66, 85),
        ("1", 6, 105), ("2", 36, 105), ("3", 66, 105),
        ("0", 6, 125), ("OK", 36, 125),
        ("C", 67, 46), ("X", 5, 45),
    };
    public void Update(InputState input)
    {
        foreach (var c in input.Typed)
        {
            if (c is >= '0' and <= '9')
                Press(c.ToString());
        }
        if (input.Enter)
            Press("OK");
        else if (input.Backspace || input.Delete)
            Press("C");
        else if (input.Escape)
            Press("X");
        foreach (var (key, kx, ky) in Keys)
        {
            var sz = KeySize(key);
            // Each target is inset 4 pixels on every side, the same inset the click hit-test below
            // uses.
            App!.Ui.Targets.Add(new RectInt(_pos.x + kx + 4, _pos.y + ky + 4, sz.x - 8, sz.y - 8));
        }
        if (!input.LeftDown || !IsOpen)
            return;
        // Mouse position relative to the calculator's top-left, which is the space the Keys
        // offsets use.
        var l = input.Mouse - _pos;
        foreach (var (key, kx, ky) in Keys)
        {
            var sz = KeySize(key);
            if (l.x >= kx + 4 && l.x < kx + sz.x - 4 && l.y >= ky + 4 && l.y < ky + sz.y - 4)
            {
                Press(key);
                // A click presses at most one key.
                break;
            }
        }
    }

    public void Draw(Screen2D s)
    {
        var assets = App!.Assets;
        s.Draw(assets.Texture(Lib, "RECHNER"), _pos.x, _pos.y);
        // The pressed key shows its pressed picture for a moment.
        if (Time.unscaledTime < _pressedUntil && _pressedKey != null)
        {
            foreach (var (key, kx, ky) in Keys)
            {
                if (key != _pressedKey)
                    continue;
                // Maps a key to its sprite: OK, C and X have named sprites, and digits use "T"
                // plus the digit, e.g. "T7".
                var tex = key == "OK" ? "TASTE_OK" : key == "C" ? "TASTE_C" : key == "X" ? "TASTE_X" : "T" + key;
                s.Draw(assets.Texture(Lib, tex), _pos.x + kx, _pos.y + ky);
            }
        }
        // The result, right-aligned, with the digit sprites D0..D9 and the thousands dots.
        if (Value <= 0)
            return;
        var digits = Value.ToString();
        for (var i = 0; i < digits.Length && i < 8; i++)
        {
            // i counts from the rightmost digit, and digit i is drawn at x + 82 - 10*i. For
            // 1234567, '7' is at +82 and '4' at +52. The dot at +61 falls between '5' (+62) and
            // '4', and the dot at +31 falls before '1', giving 1.234.567.
            int d = digits[digits.Length - 1 - i] - '0';
            s.Draw(assets.Texture(Lib, "D" + d), _pos.x + 82 - i * 10, _pos.y + 19);
            if (i == 3 && digits.Length > 3)
                s.Draw(assets.Texture(Lib, "DOT"), _pos.x + 61, _pos.y + 33);
            if (i == 6 && digits.Length > 6)
                s.Draw(assets.Texture(Lib, "DOT"), _pos.x + 31, _pos.y + 33);
        }
    }
}
