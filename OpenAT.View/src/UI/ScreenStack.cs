/*
 * Holds the screens in a list whose last element is the top. Push, Pop, Set and Remove only queue
 * actions, and ApplyPending runs them, so the list is never changed while a screen's Update or
 * Draw is running. Only the top screen is updated, and Draw paints from the topmost opaque screen
 * upward.
 */
using System;
using System.Collections.Generic;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using UnityEngine;

namespace OpenAT.View.UI;

public sealed class ScreenStack
{
    private readonly GameApp _app;
    private readonly List<GameScreen> _stack = new();
    /// <summary>
    /// Queued stack changes, run in the order they were called.
    /// </summary>
    private readonly List<Action> _pending = new();

    public ScreenStack(GameApp app) { _app = app; }

    /// <summary>Topmost screen, or null when the stack is empty.</summary>
    public GameScreen Top
    {
        get { return _stack.Count > 0 ? _stack[^1] : null; }
    }
    public IReadOnlyList<GameScreen> All => _stack;

    /// <summary>
    /// App is assigned before OnEnter so the screen can use it there.
    /// </summary>
    public void Push(GameScreen s) => _pending.Add(() => { s.App = _app; _stack.Add(s); s.OnEnter(); });
    public void Pop() => _pending.Add(() =>
    {
        if (_stack.Count == 0) return;
        var s = _stack[^1];
        _stack.RemoveAt(_stack.Count - 1);
        s.OnExit();
    });
    /// <summary>Replaces the whole stack with one screen (room-to-room move): every screen on it is exited first.</summary>
    public void Set(GameScreen s) => _pending.Add(() =>
    {
        // Exits run from the top down, all before the new screen enters.
        for (int i = _stack.Count - 1; i >= 0; i--) _stack[i].OnExit();
        _stack.Clear();
        s.App = _app;
        _stack.Add(s);
        s.OnEnter();
    });
    /// <summary>Removes a specific overlay anywhere in the stack.</summary>
    public void Remove(GameScreen s) => _pending.Add(() => { if (_stack.Remove(s)) s.OnExit(); });

    public void ApplyPending()
    {
        // Actions may queue further actions; each pass runs a snapshot, at most 16 passes per
        // call, and any leftovers wait for the next call.
        for (int i = 0; i < 16 && _pending.Count > 0; i++)
        {
            var batch = _pending.ToArray();
            _pending.Clear();
            foreach (var a in batch) a();
        }
    }

    public void Update(InputState input, float dt) => Top?.Update(input, dt);

    public void Draw(Screen2D s)
    {
        int start = 0;
        // Screens below the topmost opaque one are skipped; if none is opaque, drawing starts at
        // index 0.
        for (int i = _stack.Count - 1; i >= 0; i--)
            if (_stack[i].Opaque) { start = i; break; }
        for (int i = start; i < _stack.Count; i++) _stack[i].Draw(s);
    }
}
