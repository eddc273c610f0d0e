using System.Collections.Generic;
using OpenAT.Formats;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using UnityEngine;

namespace OpenAT.View.Rooms.Framework;

/// <summary>
/// A clip in a person's little movie: what to play, where it stands in the
/// room, and which moods it leads to. Mid-clip cancel is allowed only where
/// <see cref="CanCancel"/> says so.
/// </summary>
public sealed class SmackerClip
{
    public string? File;               // null: an empty chair (HIDE)
    public string? Sound;              // played once when the clip begins
    public UnityEngine.Vector2Int Pos; // placement on the canvas
    public Mood Mood;
    /// <summary>Play-through count range.</summary>
    public int RepeatMin = 1, RepeatMax = 1;
    /// <summary>Pause after the clip's play-throughs, as a range in
    /// twentieths of a second.</summary>
    public int WaitMin, WaitMax;
    public System.Action? OnStart;
    public System.Action? OnEnd;
    public System.Action<int>? OnFrame; // per decoded frame
    /// <summary>Overrules the <c>Next</c> table when it returns a clip index
    /// of 0 or more.</summary>
    public System.Func<int>? Decide;
    /// <summary>Whether the clip may be left before it ends.</summary>
    public bool CanCancel = true;

    /// <summary>The clips that may follow: a kind letter, a weight digit and
    /// the clip index, parsed from tokens like "E5:3".</summary>
    public readonly List<(char On, int P, int Clip)> Next = new();
}

/// <summary>A person drawn from Smacker clips: plays the clips in turn and
/// steers through their links toward a desired mood.</summary>
public sealed class SmackerPerson
{
    /// <summary>
    /// Shared by all people and never cleared; a missing file is cached as null so its warning is
    /// logged once.
    /// </summary>
    private static readonly Dictionary<string, byte[]?> _fileCache =
        new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Clips may be added out of order; gaps are filled with idle placeholders with no file, which
    /// only wait and move on.
    /// </summary>
    public SmackerClip? Clip(int index, string file, int x, int y, Mood mood, string next,
                             int repMin = 1, int repMax = 1, int waitMin = 0, int waitMax = 0,
                             bool canCancel = true, string? sound = null)
    {
        while (Clips.Count <= index) Clips.Add(new SmackerClip { Mood = Mood.Idle });
        var clip = new SmackerClip
        {
            File = file, Sound = sound, Pos = new Vector2Int(x, y), Mood = mood,
            RepeatMin = repMin, RepeatMax = repMax, WaitMin = waitMin, WaitMax = waitMax,
            CanCancel = canCancel
        };
        // Each token is kind letter, weight digit, colon, index, e.g. "E5:3" is kind E, weight 5,
        // clip 3. A token shorter than two characters or without a colon throws.
        foreach (var token in (next ?? "").Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
        {
            int colon = token.IndexOf(':');
            clip.Next.Add((token[0], token[1] - '0', int.Parse(token[(colon + 1)..])));
        }
        Clips[index] = clip;
        return clip;
    }

    /// <summary>Where the goal wants the person. <paramref name="accept1"/> and
    /// <paramref name="accept2"/> are two more moods a link may lead to on the
    /// way there.</summary>
    public void SetDesired(Mood m, Mood accept1 = Mood.None, Mood accept2 = Mood.None)
    {
        Desired = m;
        Accept1 = accept1;
        Accept2 = accept2;
    }

    public Mood Accept1;
    public Mood Accept2;

    /// <summary>A clip index to play next, ahead of the links; -1 for none.
    /// Setting it also ends a cancelable clip at once.</summary>
    public int Decision = -1;

    /// <summary>Ends the current clip now and moves on to the next.</summary>
    public void ForceNextClip() => NextClip();
    /// <summary>Whether the person stays drawn.</summary>
    public bool Visible = true;

    public Mood Desired = Mood.Idle;
    public Mood Current =>
        ActiveClip < 0 ? Mood.None : Clips[ActiveClip].Mood;

    public readonly List<SmackerClip> Clips = new();

    /// <summary>Index of the clip playing; -1 before the first update.</summary>
    public int ActiveClip { get; private set; } = -1;

    private readonly GameAssets _assets;
    private readonly GameAudio _audio;
    private readonly System.Random _rng;

    public SmackerPerson(GameAssets assets, GameAudio audio, int seed = 0)
    {
        _assets = assets;
        _audio = audio;
        // Seed 0 means a time-based seed, so equal nonzero seeds replay the same choices.
        _rng = new System.Random(seed != 0 ? seed : System.Environment.TickCount);
    }

    // --- playback ------------------------------------------------------

    private OpenAT.Formats.SmackerVideo? _video;
    private Texture2D? _tex;
    private byte[]? _rgba;
    private int _repeat;
    private float _frameTimer;
    private float _waitTimer;
    private bool _waiting;
    private bool _cancelGuard;
    /// <summary>The frame of the clip being played.</summary>
    public int Frame => _video?.CurrentFrame ?? 0;

    public void Update(float dt)
    {
        if (Clips.Count == 0) return;
        // The first update only starts clip 0; playback begins next frame.
        if (ActiveClip < 0) { Start(0); return; }
        var cur = Clips[ActiveClip];

        // A cancelable clip gives way at once to a new desired mood or a
        // decision.
        if (cur.CanCancel && !_waiting && !_cancelGuard &&
            (Desired != cur.Mood && Desired != Mood.None || Decision >= 0))
        { NextClip(); _cancelGuard = Current != Desired; return; }
        if (_waiting)
        {
            _waitTimer -= dt;
            if (_waitTimer <= 0f) { _waiting = false; NextClip(); }
            return;
        }
        // A clip with no video (empty chair or failed load) just waits its pause, then moves on.
        if (_video == null)
        {
            _waiting = true;
            _waitTimer = Wait(cur);
            if (_waitTimer <= 0f) { _waiting = false; NextClip(); }
            return;
        }
        _frameTimer -= dt;
        int guard = 0;
        // At most four frames per update, so a long hitch does not flood the decoder.
        while (_frameTimer <= 0f && guard++ < 4)
        {
            _frameTimer += (float)(1.0 / System.Math.Max(1, _video.FrameRate));
            if (_video.CurrentFrame >= _video.FrameCount - 1)
            {
                _repeat--;
                // A new goal cuts the remaining play-throughs short after the current one.
                if (Desired != cur.Mood && Desired != Mood.None) _repeat = 0;
                if (_repeat <= 0)
                {
                    float w = Wait(cur);
                    if (w > 0f) { _waiting = true; _waitTimer = w; return; }
                    NextClip();
                    return;
                }
                _video.Rewind();
                // A talking clip does not repeat its sound on rewind.
                if (cur.Sound != null && cur.Mood != Mood.Talking) PlaySound(cur);
            }
            if (!_video.DecodeNextFrame()) { NextClip(); return; }
            Upload();
            cur.OnFrame?.Invoke(_video.CurrentFrame);
        }
    }

    private float Wait(SmackerClip c) =>
        c.WaitMax > 0 ? _rng.Next(c.WaitMin, c.WaitMax + 1) / 20f : 0f;

    private void PlaySound(SmackerClip c) =>
        _audio?.Play("video/" + c.Sound, 1f);

    private void Start(int index)
    {
        ActiveClip = index;
        var c = Clips[index];
        c.OnStart?.Invoke();
        // RepeatMax below RepeatMin is treated as RepeatMin.
        _repeat = _rng.Next(c.RepeatMin, System.Math.Max(c.RepeatMin, c.RepeatMax) + 1);
        _waiting = false;
        _video = null;
        if (!string.IsNullOrEmpty(c.File))
        {
            var data = Load(c.File);
            if (data != null)
                try { _video = OpenAT.Formats.SmackerVideo.Open(data); }
                catch (System.Exception e) { Debug.LogWarning("OpenAT: smk " + c.File + ": " + e.Message); }
            if (_video != null && _video.DecodeNextFrame())
            {
                Upload();
                _frameTimer = (float)(1.0 / System.Math.Max(1, _video.FrameRate));
            }
            if (c.Sound != null) PlaySound(c);
        }
    }

    private byte[]? Load(string file)
    {
        if (_fileCache.TryGetValue(file, out var cached)) return cached;
        string? path = _assets.Install.Find("video/" + file);
        var data = path != null ? System.IO.File.ReadAllBytes(path) : null;
        if (data == null) Debug.LogWarning("OpenAT: missing video/" + file);
        _fileCache[file] = data;
        return data;
    }

    /// <summary>Ends the current clip and picks the next one: a set decision
    /// first, then the clip's own <c>Decide</c>, then the weighted links.</summary>
    private void NextClip()
    {
        _cancelGuard = false;
        var cur = Clips[ActiveClip];
        cur.OnEnd?.Invoke();
        int next;
        if (Decision >= 0) { next = Decision; Decision = -1; }
        else if (cur.Decide != null && cur.Decide() is var d && d >= 0) next = d;
        else next = Choose(cur);
        // Any out-of-range result falls back to clip 0.
        if (next < 0 || next >= Clips.Count) next = 0;
        Start(next);
    }

    private int Choose(SmackerClip cur)
    {
        // No desired mood means keeping the current one.
        var desired = Desired == Mood.None ? cur.Mood : Desired;
        if (desired == cur.Mood)
        {
            int c = Pick(cur, (k, m) => k != 'E' && m == desired);
            return c >= 0 ? c : Pick(cur, (k, m) => true);
        }
        int pick;
        bool Acceptable(Mood m) => m == desired || m == cur.Mood ||
            (Accept1 != Mood.None && m == Accept1) ||
            (Accept2 != Mood.None && m == Accept2);
        // 'E' links straight to the goal first, then 'E' links to an
        // acceptable mood, then any but 'S' links, and at last any link.
        if ((pick = Pick(cur, (k, m) => k == 'E' && m == desired)) >= 0) return pick;
        if ((pick = Pick(cur, (k, m) => k == 'E' && Acceptable(m))) >= 0) return pick;
        if ((pick = Pick(cur, (k, m) => k != 'S' && m == desired)) >= 0) return pick;
        if ((pick = Pick(cur, (k, m) => k != 'S' && Acceptable(m))) >= 0) return pick;
        return Pick(cur, (k, m) => true);
    }

    private int Pick(SmackerClip cur, System.Func<char, Mood, bool> ok)
    {
        int total = 0;
        foreach (var (k, p, n) in cur.Next)
            if (n < Clips.Count && ok(k, Clips[n].Mood))
                total += System.Math.Max(1, p);
        if (total == 0) return -1;

        int roll = _rng.Next(total);
        foreach (var (k, p, n) in cur.Next)
            if (n < Clips.Count && ok(k, Clips[n].Mood) && (roll -= System.Math.Max(1, p)) < 0)
                return n;
        return -1;
    }

    private void Upload()
    {
        int w = _video!.Width, h = _video.DisplayHeight;
        if (_tex == null || _tex.width != w || _tex.height != h)
        {
            if (_tex != null) Object.Destroy(_tex);
            _tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                  name = "smk" };
            _rgba = new byte[w * h * 4];
        }
        var idx = _video.Indices;
        var pal = _video.Palette;
        // A display height other than the stored height means each stored row is shown twice.
        bool scaled = h != _video.Height;          // height-doubling flags
        bool interlaced = _video.IsYInterlaced;
        for (int y = 0; y < h; y++)
        {
            int srcY = scaled ? y / 2 : y;
            // With interlacing, the odd doubled rows are left transparent.
            bool gap = scaled && interlaced && (y & 1) == 1;
            int srcRow = srcY * w;
            int dst = y * w * 4;
            for (int x = 0; x < w; x++)
            {
                int i = idx[srcRow + x];
                // Palette index 0 is transparent.
                if (i == 0 || gap) { _rgba[dst + 3] = 0; }
                else { uint color = pal[i]; _rgba[dst] = (byte)color;
                      _rgba[dst + 1] = (byte)(color >> 8);
                      _rgba[dst + 2] = (byte)(color >> 16); _rgba[dst + 3] = 255; }
                dst += 4;
            }
        }
        _tex.LoadRawTextureData(_rgba);
        _tex.Apply(false, false);
    }

    public void Draw(Screen2D s, int originX, int originY = 0)
    {
        if (!Visible || ActiveClip < 0 || _video == null || _tex == null) return;
        var p = Clips[ActiveClip].Pos;
        s.Draw(_tex, originX + p.x, originY + p.y);
    }

    public void Dispose()
    {
        if (_tex != null) Object.Destroy(_tex);
        _tex = null;
        _video = null;
    }
}
