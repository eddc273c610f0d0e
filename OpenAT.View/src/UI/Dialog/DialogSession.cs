/*
 * Runs one conversation with a partner at a time. Start looks up the partner's talker info and
 * script and lets DialogActions, or else the script, open the talk; it stops again unless that
 * handler shows a bubble, opens a menu or calls Stay. Partner lines, single player lines and
 * choice lists share one bubble state (_kind, _texts, _raws, _idFrom/_idTo). Update drives voice
 * playback and lip-sync, advances by itself when a voiced line ends, and turns mouse clicks into
 * ClickCurrent or Stop. ClickCurrent sends the chosen id through Dispatch back to the handlers,
 * and Draw renders the bubble with the same layout that UpdateHighlight hit-tests.
 */
using System;
using System.Collections.Generic;
using OpenAT.Sim;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.UI.Menus;
using UnityEngine;

namespace OpenAT.View.UI.Dialog
{
    public sealed class DialogSession
    {
        /// <summary>
        /// PlayerPrefs key for showing text bubbles; BubblesOption treats a missing key as 1, so
        /// bubbles are on until the option is stored as 0.
        /// </summary>
        public const string PrefBubbles = "OpenAT.SpeechBubbles";
        /// <summary>
        /// Vertical pixel gap between stacked player lines. LayoutPlayer adds it after every line
        /// and takes it off once from the total.
        /// </summary>
        const int LineDist = 5;
        /// <summary>
        /// None means no bubble, Partner is one partner line, Player is one player line, and
        /// Choices is a list of clickable options.
        /// </summary>
        enum Kind { None, Partner, Player, Choices }

        readonly IDialogStage _stage;
        /// <summary>
        /// -1 means no partner; IsOpen and Anim both test for a negative value.
        /// </summary>
        public int Partner { get; private set; } = -1;
        public DialogMedium Medium { get; private set; }
        public TalkerInfo Info { get; private set; }
        /// <summary>
        /// Extra values passed to Start. Par1 picks the voice player slot for partner 20, and
        /// Par2/Par3 give a bubble position for partner 998 when Par2 &gt;= 0.
        /// </summary>
        public int Par1 = -1, Par2 = -1, Par3 = -1;
        /// <summary>
        /// BeginBubble resets this for every new bubble; while it is set, a left click may advance
        /// a partner line before its bubble is ready.
        /// </summary>
        public bool CanCancelEmpty;
        public bool TalkedToA;
        public bool TalkedToB;

        /// <summary>
        /// _texts holds the display strings with voice tags stripped, and _raws holds the tagged
        /// originals used for voice. The two stay parallel, index by index.
        /// </summary>
        readonly List<string> _texts = new List<string>();
        readonly List<string> _raws = new List<string>();
        Kind _kind;
        string _group;
        /// <summary>
        /// Dialog id range of the current bubble. Partner lines use only _idFrom (with _idTo 0),
        /// and choice i maps to _idFrom + i.
        /// </summary>
        int _idFrom, _idTo;
        int _highlight = -1;
        /// <summary>
        /// _talkUntil is the unscaled time at which a partner's mouth stops without voice.
        /// _lastClickTime and _lastClickId debounce repeated clicks on the same id.
        /// </summary>
        float _talkUntil, _lastClickTime;
        int _lastClickId = -1;
        /// <summary>
        /// _produced is set by any handler output (a bubble, OpenMenu, Stay or End); Start and
        /// Dispatch test it afterwards to decide whether to stop.
        /// </summary>
        bool _bubbleReady, _produced;
        public readonly NumberWindow Numbers = new NumberWindow();

        /// <summary>
        /// The session counts as open while a partner is set or a bubble is still shown.
        /// </summary>
        public bool IsOpen { get { return Partner >= 0 || _kind != Kind.None; } }
        public bool BubbleShown { get { return _kind != Kind.None; } }

        bool _echo;
        VoiceLine _voice;
        bool _voiceStarted;
        /// <summary>
        /// -1 means no delayed voice start is pending; ShowPartner sets it to 3 and Update counts
        /// it down.
        /// </summary>
        int _voiceDelayFrames = -1;
        public World World { get { return App.Session?.World; } }
        public Player Player { get { return App.Session?.Local; } }
        public GameAssets Assets { get { return App.Assets; } }
        public IDialogStage Stage { get { return _stage; } }

        GameApp App { get { return _stage.App; } }
        IDialogScript _script;
        SmackerPerson Anim { get { return Partner < 0 ? null : _stage.PartnerAnimation(Partner, Medium); } }
        static bool BubblesOption { get { return PlayerPrefs.GetInt(PrefBubbles, 1) != 0; } }
        /// <summary>
        /// Voice counts as on only when audio exists and the voice volume is above 0.001.
        /// </summary>
        bool VoiceOn { get { return App.Audio != null && App.Audio.VoiceVolume > 0.001f; } }

        /// <summary>
        /// Indexed by the local player clamped to 0..3. The big table is used in the player's own
        /// office, this one elsewhere.
        /// </summary>
        static readonly Vector2Int[] PlayerAnchor =
        {
            new Vector2Int(73,377), new Vector2Int(73,389), new Vector2Int(82,385), new Vector2Int(82,385)
        };
        static readonly Vector2Int[] BigPlayerAnchor =
        {
            new Vector2Int(210,235), new Vector2Int(220,240), new Vector2Int(220,240), new Vector2Int(220,240)
        };

        /// <summary>
        /// Subscribing here lets a menu opened from the dialog re-enter the talk or end the session
        /// when it closes.
        /// </summary>
        public DialogSession(IDialogStage stage)
        {
            _stage = stage;
            stage.Menus.MenuClosed += OnMenuClosed;
        }

        public void Start(int partner, DialogMedium medium = DialogMedium.Air,
            int par1 = -1, int par2 = -1, int par3 = -1)
        {
            // Any running session is stopped first, so its OnDialogStopped fires before the new
            // partner is set.
            if (IsOpen) Stop();
            Partner = partner; Medium = medium;
            Par1 = par1; Par2 = par2; Par3 = par3;
            Info = Talkers.Get(partner);
            _script = DialogScripts.Get(partner);
            // The phone flag follows the medium, and the player advisor is hidden only in the
            // player's own office.
            App.Advisors.SetDialogMode(true, medium == DialogMedium.Phone); App.Advisors.HidePlayer = _stage.IsOwnOffice;
            Anim?.SetDesired(Mood.Listening);
            _produced = false;
            // DialogActions gets the first chance to open; the script runs only when TryOpen
            // returns false.
            if (!DialogActions.TryOpen(this)) _script?.Open(this);
            // If neither handler produced output, the session ends at once rather than staying
            // open with nothing shown.
            if (!_produced) Stop();
        }

        public void Say(int id, params object[] args) { SayIn(Info?.Group, id, args); }

        public void SayIn(string group, int id, params object[] args)
        {
            // Missing text falls back to a visible placeholder: group "G" with id 12 shows
            // "[G:12]".
            string raw = DialogText.Get(Assets, group, id, args) ?? "[" + group + ":" + id + "]";
            ShowPartner(group, id, raw);
        }

        public void SayText(int virtualId, string text)
        {
            // Keeps the group of the current bubble, falling back to the partner's group;
            // virtualId only becomes the id that a click dispatches.
            ShowPartner(_group ?? Info?.Group, virtualId, text);
        }

        public void Choices(int from, int to, ChoiceArgs mode = ChoiceArgs.Same, params object[] args)
        {
            ChoicesIn(Info?.Group, from, to, mode, args);
        }

        public void ChoicesIn(string group, int from, int to, ChoiceArgs mode = ChoiceArgs.Same, params object[] args)
        {
            BeginBubble();
            _group = group;
            _idFrom = from;
            // Caps a bubble at ten options: from 100 to 120 shows ids 100..109.
            _idTo = Math.Min(to, from + 9);          // max 10 per bubble
            for (int id = _idFrom; id <= _idTo; id++)
            {
                object[] a = args;
                int k = id - _idFrom;
                // Same gives every option all args, OnePerOption gives option k args[k], and
                // TwoPerOption gives args[2k] and args[2k+1]. With 4 args, option 1 gets args[2]
                // and args[3], and option 2 gets none.
                if (mode == ChoiceArgs.OnePerOption)
                    a = k < args.Length ? new object[] { args[k] } : System.Array.Empty<object>();
                else if (mode == ChoiceArgs.TwoPerOption)
                    a = 2 * k + 1 < args.Length
                        ? new object[] { args[2 * k], args[2 * k + 1] }
                        : System.Array.Empty<object>();
                // Missing option text becomes an empty line, not a placeholder.
                string raw = DialogText.Get(Assets, group, id, a) ?? "";
                _raws.Add(raw);
                _texts.Add(DialogText.StripVoice(raw));
            }
            // A one-id range is a single player line that is spoken at once; a wider range becomes
            // a choice list.
            _kind = _idFrom == _idTo ? Kind.Player : Kind.Choices;
            _highlight = -1;
            Anim?.SetDesired(Mood.Listening);
            // Player bubbles show at once, with no talk timer.
            _talkUntil = 0f; _bubbleReady = true;
            if (_kind == Kind.Player) StartPlayerVoice(_raws[0]);
        }

        public void PlayerSays(int id, params object[] args) { Choices(id, id, ChoiceArgs.Same, args); }

        public void ShowNumbers(int id, params object[] args)
        {
            // Missing text passes null, which clears the number window.
            string raw = DialogText.Get(Assets, Info?.Group, id, args);
            Numbers.Set(App.Ui.Kit, raw != null ? DialogText.StripVoice(raw) : null);
        }

        public void OpenMenu(PopupMenu menu, int reEntry = -1, Vector2Int? zoomFrom = null, float minZoom = 1f)
        {
            // The menu counts as output, so Start or Dispatch does not stop the session; Partner
            // stays set so that OnMenuClosed can decide what follows.
            _produced = true;
            menu.ReEntry = reEntry;
            CloseBubble();
            // With a re-entry id the partner keeps listening; otherwise the dialog mode ends while
            // the menu is up.
            if (reEntry >= 0) Anim?.SetDesired(Mood.Listening);
            else { Anim?.SetDesired(Mood.Idle); App.Advisors.SetDialogMode(false, false); }
            _stage.Menus.Open(menu, zoomFrom, minZoom);
        }

        public void Stay() { _produced = true; }

        /// <summary>
        /// Marks output before stopping, so the handler's caller sees the session as handled.
        /// </summary>
        public void End() { _produced = true; Stop(); }

        public void Stop()
        {
            // Repeated calls do nothing once the session is closed.
            if (!IsOpen) return;
            // The partner is captured before it is cleared, so OnDialogStopped still receives it.
            int partner = Partner;
            App.Audio.StopVoice();
            Anim?.SetDesired(Mood.Idle); App.Advisors.SetDialogMode(false, false); App.Advisors.HidePlayer = false;
            CloseBubble();
            Numbers.Set(App.Ui.Kit, null);
            Partner = -1; Info = null; _script = null;
            _stage.OnDialogStopped(partner);
        }

        // ---- speech bubbles -----------------------------------------------

        void BeginBubble() { _produced = true; App.Audio.StopVoice(); _voice = null; _voiceStarted = false; _voiceDelayFrames = -1; _texts.Clear(); _raws.Clear(); CanCancelEmpty = false; _echo = false; }

        void ShowPartner(string group, int id, string raw)
        {
            BeginBubble();
            _group = group;
            // A partner bubble uses only _idFrom; _idTo is set to 0.
            _kind = Kind.Partner; _idFrom = id; _idTo = 0;
            _raws.Add(raw);
            _texts.Add(DialogText.StripVoice(raw));
            SmackerPerson anim = Anim;
            anim?.SetDesired(Mood.Talking);
            // The talk time is 0.1 s per displayed character, so a 40-character line moves the
            // mouth for 4 s when there is no voice.
            _talkUntil = UnityEngine.Time.unscaledTime + 0.100f * _texts[0].Length;
            // Without an animation the bubble shows at once; otherwise Update shows it when the
            // Talking pose appears or _talkUntil passes.
            _bubbleReady = anim == null;
            if (VoiceOn)
            {
                // Partner 20 is voiced with the player slot in Par1, and every other partner with
                // the local player (0 when there is no session).
                _voice = VoiceLine.Build(Assets, DialogText.VoiceParts(raw, Partner == 20 ? Par1 : App.Session?.World.LocalPlayer ?? 0, World));
                // A voice line with no clip or any missing part is dropped entirely, so the text
                // is shown alone.
                if (_voice != null && (_voice.Clip == null || _voice.AnyMissing)) _voice = null;
                if (_voice != null)
                {
                    // The Talking pose applies a frame after SetDesired; starting
                    // audio on the same frame left the first words spoken over the
                    // previous mood (silent mouth). Hold a few frames so the head
                    // and lip-sync pick up together.
                    if (anim == null) PlayVoice();
                    else _voiceDelayFrames = 3;
                }
            }
        }

        void StartPlayerVoice(string raw)
        {
            int player = App.Session?.World.LocalPlayer ?? 0;
            // The player advisor's talk counter is set to twice the displayed length, as a mouth
            // timer used without voice.
            App.Advisors.PlayerTalk = 2 * DialogText.StripVoice(raw).Length;
            App.Advisors.PlayerMouthOpen = null;
            if (!VoiceOn) return;
            _voice = VoiceLine.Build(Assets, DialogText.VoiceParts(raw, player, World));
            if (_voice != null && (_voice.Clip == null || _voice.AnyMissing)) _voice = null;
            if (_voice == null) return;
            PlayVoice();
            VoiceLine v = _voice;
            // The callback captures v, so it keeps reading this line even after _voice is
            // replaced. The mouth is open only while voice plays and the sample passes the 200
            // threshold.
            App.Advisors.PlayerMouthOpen = () => App.Audio.VoicePlaying && v.MouthOpen(App.Audio.VoiceSample, 200f);
        }

        void PlayVoice() { App.Audio.PlayVoice(_voice.Clip); _voiceStarted = true; }

        /// <summary>
        /// Partner stays set, so the session remains open until Stop or OnMenuClosed.
        /// </summary>
        void CloseBubble()
        {
            _kind = Kind.None; _texts.Clear(); _raws.Clear(); _highlight = -1; App.Advisors.PlayerTalk = 0;
        }

        /// <summary>
        /// Text is hidden only when bubbles are off, voice is on, and a partner line or player line
        /// has a voice; choice lists always show.
        /// </summary>
        bool BubbleVisible { get { return BubblesOption || !VoiceOn || _kind == Kind.Choices || _voice == null; } }

        void OnMenuClosed(PopupMenu m)
        {
            // Ignores menus that close after the session has already ended.
            if (Partner < 0) return;
            // With no world the hour defaults to 9, so re-entry is allowed. From hour 18 on,
            // re-entry is skipped and the session ends if no bubble is open.
            int h = World?.Clock.Hour ?? 9;
            if (m.ReEntry >= 0 && h < 18)
            {
                // Re-enter the dialog after a menu closes.
                App.Advisors.SetDialogMode(true, Medium == DialogMedium.Phone);
                Say(m.ReEntry);
                return;
            }
            // Ends the session like Stop, but without stopping the voice or touching the number
            // window.
            if (_kind == Kind.None)
            {
                Anim?.SetDesired(Mood.Idle); App.Advisors.SetDialogMode(false, false);
                int partner = Partner;
                Partner = -1; Info = null; _script = null;
                _stage.OnDialogStopped(partner);
            }
        }

        // ---- input ---------------------------------------------------------

        void Dispatch(int id)
        {
            // The bubble is cleared before the handler runs, so any new output starts from an
            // empty state.
            CloseBubble();
            _produced = false;
            if (!DialogActions.TryClick(this, id)) _script?.Click(this, id);
            // A menu that is still open counts as output, because OnMenuClosed takes over when it
            // closes.
            if (!_produced && !_stage.Menus.IsOpen) Stop();
        }

        public void Update(InputState input, float dt)
        {
            if (!IsOpen) return;
            SmackerPerson anim = Anim;
            float now = UnityEngine.Time.unscaledTime;

            if (_kind == Kind.Partner)
            {
                // The partner bubble appears once the animation reaches Talking or the talk time
                // runs out.
                if (!_bubbleReady && (anim == null || anim.Current == Mood.Talking || now >= _talkUntil))
                    _bubbleReady = true;
                // Counts frames only while the Talking pose shows, and starts the voice when the
                // count reaches zero (the third such frame).
                if (_voiceDelayFrames > 0 && anim != null && anim.Current == Mood.Talking && --_voiceDelayFrames == 0)
                    PlayVoice();
                // While the voice plays, the talk time keeps being extended and the mouth follows
                // the sample, using a threshold of 400.
                if (_voice != null && _voiceStarted && App.Audio.VoicePlaying)
                {
                    _talkUntil = now + 0.100f * _texts[0].Length;
                    anim?.SetDesired(_voice.MouthOpen(App.Audio.VoiceSample, 400f)
                        ? Mood.Talking : Mood.TalkingPausing);
                }
                else if (_voice == null && now >= _talkUntil) anim?.SetDesired(Mood.Listening);
                else if (_voice != null && _voiceStarted && !App.Audio.VoicePlaying) anim?.SetDesired(Mood.Listening);
            }
            if (_kind == Kind.Choices) UpdateHighlight(input);

            // A finished voice line advances by itself, skipping the debounce and ready checks
            // through auto.
            if ((_kind == Kind.Partner || _kind == Kind.Player) && _voice != null && _voiceStarted && !App.Audio.VoicePlaying)
            {
                ClickCurrent(true);
                return;
            }

            // An open menu takes the clicks.
            if (_stage.Menus.IsOpen) return;

            // A right click ends the whole conversation, not just the current bubble.
            if (input.RightDown && !input.Consumed)
            {
                input.Consume();
                Stop();
            }
            else if (input.LeftDown && !input.Consumed && _kind != Kind.None)
            {
                input.Consume();
                ClickCurrent(false);
            }

            // The cursor blinks when a click would advance, and stays normal over a choice list
            // with nothing highlighted.
            if (_kind != Kind.None)
                App.Ui.Cursor = _kind == Kind.Choices && _highlight < 0
                    ? CursorLook.Normal : CursorLook.Blink;
        }

        void ClickCurrent(bool auto)
        {
            SmackerPerson anim = Anim;
            float now = UnityEngine.Time.unscaledTime;
            // A manual click on a partner line whose bubble is not ready yet is ignored, unless
            // CanCancelEmpty is set.
            if (!auto && _kind == Kind.Partner && anim != null
                && !_bubbleReady && !CanCancelEmpty)
                return;
            int id;
            if (_kind == Kind.Partner || _kind == Kind.Player) id = _idFrom;
            else if (_kind == Kind.Choices && _highlight >= 0) id = _idFrom + _highlight;
            else return;
            // A second manual click on the same id within one second is ignored.
            if (!auto && id == _lastClickId && now - _lastClickTime < 1f) return;
            _lastClickId = id;
            _lastClickTime = now;
            // With voice on, the chosen option is shown and spoken as a player line first. _echo
            // marks it, so the auto-click at the end of the voice dispatches it; with no usable
            // voice it dispatches at once.
            if (_kind == Kind.Choices && VoiceOn && !_echo)
            {
                // The chosen option is spoken back by the character as a player
                // bubble before it fires.
                string raw = _raws[_highlight];
                BeginBubble();
                _kind = Kind.Player; _idFrom = _idTo = id;
                _raws.Add(raw); _texts.Add(DialogText.StripVoice(raw));
                _bubbleReady = true;
                _echo = true;
                StartPlayerVoice(raw);
                if (_voice == null) { _echo = false; Dispatch(id); }
                return;
            }
            Dispatch(id);
        }

        Vector2Int PlayerAnchorPos()
        {
            // Out-of-range player numbers are clamped to 0..3 so the anchor tables are never
            // overrun.
            int p = Mathf.Clamp(App.Session?.World.LocalPlayer ?? 0, 0, 3);
            return _stage.IsOwnOffice ? BigPlayerAnchor[p] : PlayerAnchor[p];
        }
        bool VersusPlayer { get { return Partner == 20; } }

        /// <summary>
        /// Each line's height is measured by drawing to a null target at the real text width. The
        /// lines are stacked with LineDist gaps, and the surrounding bubble rectangle is returned.
        /// </summary>
        void LayoutPlayer(BitmapFont font, out int[] tops, out int[] heights, out RectInt rect,
            out int textX, out int textW)
        {
            Vector2Int a = PlayerAnchorPos();
            int x0 = _stage.IsOwnOffice ? a.x - 15 : a.x;
            // Partner 20 narrows the right edge of the bubble and of the text.
            int right = VersusPlayer ? 560 : 630;
            textX = x0 + 48;
            textW = (VersusPlayer ? 550 : 615) - textX;
            int n = _texts.Count;
            heights = new int[n];
            tops = new int[n];
            int total = 0;
            for (int i = 0; i < n; i++)
            {
                heights[i] = font.DrawBlock(null, new RectInt(0, 0, textW, 400),
                    _texts[i], Color.white, TextAlign.Left, true);
                total += heights[i] + LineDist;
            }
            // Lines of height 20 and 30 give 25 + 35 = 60, minus 5 plus 1 = 56.
            total = total - LineDist + 1;
            // The block is centred on the anchor when its bottom then stays above 430; otherwise
            // its bottom sits at 430. For anchor y 377 and total 56, 430 - 28 > 377, so top = 349.
            int top = 430 - total / 2 > a.y ? a.y - total / 2 : 430 - total;
            int y = top;
            for (int i = 0; i < n; i++) { tops[i] = y; y += heights[i] + LineDist; }
            // The bubble is padded by 10 pixels above and below the text block.
            rect = new RectInt(x0, top - 10, right - x0, total + 20);
        }

        void UpdateHighlight(InputState input)
        {
            // Uses the same layout as DrawPlayer, so the hit rows match the drawn lines.
            BitmapFont font = App.Ui.Kit.Dialog;
            LayoutPlayer(font, out int[] tops, out int[] heights, out RectInt rect,
                out _, out _);
            int my = input.Mouse.y;
            int hl = -1;
            for (int i = 0; i < tops.Length; i++)
                App.Ui.Targets.Add(new RectInt(rect.x, tops[i], rect.width, heights[i] + LineDist));
            // A new key object is made only when the joined option texts change, so ModalKey stays
            // the same object across frames of one choice list.
            int hash = string.Join("|", _texts).GetHashCode();
            if (hash != _choiceHash || _choiceKey == null) { _choiceHash = hash; _choiceKey = new object(); }
            App.Ui.Targets.ModalKey = _choiceKey;
            // A negative mouse x leaves no option highlighted.
            if (input.Mouse.x >= 0)
            {
                for (int i = 0; i < tops.Length; i++)
                    if (my >= tops[i] && my < tops[i] + heights[i] + LineDist) { hl = i; break; }
            }
            if (hl != _highlight)
            {
                // The change sound plays only when moving onto an option, not when leaving one.
                if (hl >= 0) App.Audio.Play("SOUND/change.raw");
                _highlight = hl;
            }
        }

        object _choiceKey; int _choiceHash;

        public void Draw(Screen2D s)
        {
            UiKit kit = App.Ui.Kit;
            int cx = _stage.CanvasX;
            // The number window still draws with no bubble open.
            if (_kind == Kind.None) { Numbers.Draw(s, kit, cx); return; }
            // Until a partner bubble is ready, nothing is drawn, not even the numbers.
            if (_kind == Kind.Partner && !_bubbleReady) return;
            Numbers.Draw(s, kit, cx);
            if (!BubbleVisible) return;       // voice-only mode: text hidden while speaking
            if (_kind == Kind.Partner) DrawPartner(s, kit, cx);
            else DrawPlayer(s, kit, cx);
        }

        void DrawPartner(Screen2D s, UiKit kit, int cx)
        {
            BitmapFont font = kit.DialogPartner;
            // Partner 998 with Par2 >= 0 takes its position from Par2/Par3. A phone call uses the
            // phone position when one exists, and otherwise BubblePos is used, or (378,200) by
            // default.
            Vector2Int anchor =
                Partner == 998 && Par2 >= 0 ? new Vector2Int(Par2, Par3) :
                (Medium == DialogMedium.Phone && Info?.PhoneBubblePos != null)
                    ? Info.PhoneBubblePos.Value : (Info?.BubblePos ?? new Vector2Int(378, 200));
            BubbleStyle style = Medium == DialogMedium.Phone && Info?.PhoneBubblePos != null
                ? Info.PhoneStyle : (Info?.Style ?? BubbleStyle.Above);
            string text = _texts[0];

            // Partner 20 gets a wider left margin.
            int left0 = VersusPlayer ? 80 : 5;
            int left, right, w;
            switch (style)
            {
                // Left and Right styles fit the text between the margin and the anchor; the other
                // styles use a fixed 80..560 column.
                case BubbleStyle.Left: left = left0 + 45; right = anchor.x - 40; break;
                case BubbleStyle.Right: left = anchor.x + 50; right = 600; break;
                default: left = 80; right = 560; break;
            }
            // The text width never drops below 60, even when the anchor leaves little room.
            w = Mathf.Max(60, right - left);
            // Drawing to a null target only measures the height of the wrapped text.
            int h = font.DrawBlock(null, new RectInt(0, 0, w, 440), text, Color.white, TextAlign.Left, true);

            // Bubble body and text: Above is bottom-anchored at its point, Below
            // top-anchored, Left/Right vertically centred on it.
            int topY, botY, bubbleLeft, bubbleRight, textTop;
            Vector2Int arrow;
            switch (style)
            {
                case BubbleStyle.Below:
                    bubbleLeft = 50; bubbleRight = 600; topY = anchor.y - 8; botY = anchor.y + h + 8;
                    arrow = new Vector2Int(anchor.x, topY);
                    textTop = anchor.y; break;
                case BubbleStyle.Left:
                    bubbleLeft = left0; bubbleRight = anchor.x - 10; topY = anchor.y - h / 2 - 8; botY = anchor.y + h / 2 + 8;
                    arrow = new Vector2Int(bubbleRight, anchor.y);
                    textTop = anchor.y - h / 2; break;
                case BubbleStyle.Right:
                    bubbleLeft = anchor.x + 10; bubbleRight = 630; topY = anchor.y - h / 2 - 8; botY = anchor.y + h / 2 + 8;
                    arrow = new Vector2Int(bubbleLeft, anchor.y);
                    textTop = anchor.y - h / 2; break;
                default:
                    bubbleLeft = 50; bubbleRight = 600; topY = anchor.y - h - 8; botY = anchor.y + 8;
                    arrow = new Vector2Int(anchor.x, botY);
                    textTop = anchor.y - h; break;
            }
            // The canvas offset shifts x values only; vertical positions are absolute.
            bubbleLeft += cx; bubbleRight += cx; arrow = new Vector2Int(arrow.x + cx, arrow.y);
            SpeechBubble.Draw(s, kit, bubbleLeft, topY, bubbleRight, botY, arrow);
            font.DrawBlock(s, new RectInt(cx + left, textTop, w, h + 2), text, Color.white, TextAlign.Left);
        }

        void DrawPlayer(Screen2D s, UiKit kit, int cx)
        {
            BitmapFont font = kit.Dialog;
            LayoutPlayer(font, out int[] tops, out int[] heights, out RectInt rect,
                out int textX, out int textW);
            Vector2Int a = PlayerAnchorPos();
            // In the player's own office the bubble is drawn without an arrow.
            SpeechBubble.Draw(s, kit, cx + rect.x, rect.y, cx + rect.xMax, rect.yMax,
                _stage.IsOwnOffice ? null : new Vector2Int(cx + a.x, a.y));
            bool choices = _kind == Kind.Choices;
            for (int i = 0; i < _texts.Count; i++)
            {
                BitmapFont f = choices && i == _highlight ? kit.DialogLight : font;
                // Each option gets a "#" marker left of its text, and the highlighted option is
                // drawn in the light font.
                if (choices) f.Draw(s, cx + rect.x + 30, tops[i], "#");
                f.DrawBlock(s, new RectInt(cx + textX, tops[i], textW, heights[i] + 2),
                    _texts[i], Color.white, TextAlign.Left);
            }
        }
    }
}
