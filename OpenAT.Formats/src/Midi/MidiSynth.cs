using System;

namespace OpenAT.Formats.Midi
{
    /// <summary>
    /// A polyphonic MIDI synthesiser driven from a <see cref="SoundBank"/>.
    ///
    /// Usage: call <see cref="Process"/> with MIDI status bytes as they come
    /// off the bus, then call <see cref="Render(float[],int)"/> to produce
    /// audio.  The synth free-runs: processing a note on stamps it at the
    /// moment it is seen, and <see cref="Render(float[],int)"/> always
    /// produces exactly the number of frames requested, in order.
    ///
    /// All events must therefore be ordered *before* the render; events that
    /// arrive later are heard from the next render on.
    /// </summary>
    public sealed class MidiSynth
    {
        public const int MaxBlock = 64;
        public const int DrumChannel = 9;

        public int SampleRate { get; }
        public SoundBank Bank { get; private set; }

        // Voice pool — the classic voice-stealing problem.  Only voices whose
        // region matched at note-on take a slot; the count can vary block to
        // block as note-offs release voices, so it is tracked rather than
        // assumed.
        readonly Voice[] _voices;
        readonly Channel[] _channels = new Channel[16];
        readonly float[] _mixL = new float[MaxBlock];
        readonly float[] _mixR = new float[MaxBlock];

        readonly float _invRate;
        long _age;
        const float Knee = 0.85f;
        public int MaxVoices => _voices.Length;
        public int ActiveVoiceCount
        {
            get
            {
                int n = 0;
                foreach (var v in _voices) if (v.Active) n++;
                return n;
            }
        }

        /// <summary>
        /// Highest mixed sample magnitude seen, well above 1.0 when the bank may be
        /// overloaded.  A bank is authored for its own headroom, so summing every
        /// voice in equal measure — what MIDI does — can exceed the float range the
        /// device expects, which it would otherwise saturate into square-wave blocks;
        /// knowing the peak lets the caller restore that headroom afterwards instead
        /// of clipping.  Reset with <see cref="ResetPeak"/> at the start of a track.
        /// </summary>
        public float Peak { get; private set; }
        public void ResetPeak() { Peak = 0; }

        /// <summary>
        /// Gain at which each note enters the mix, before the soft clip that stops it
        /// leaving the float range the device expects — a soft ceiling the voices rarely
        /// reach, which is what keeps a dense passage open instead of flooring it to a
        /// hissing square wave.  It is a single level applied to every note, equal
        /// weighting as MIDI prescribes; lowering it reins a bank back in where its levels
        /// were laid out for the synth's own headroom.
        /// </summary>
        public float Headroom = 0.6f;

        /// <summary>General master volume, applied after the mix and before the clip.</summary>
        public float MasterVolume = 1f;

        public MidiSynth(SoundBank bank, int sampleRate, int maxVoices = 64)
        {
            if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
            Bank = bank ?? BuiltinBank.Create();
            SampleRate = sampleRate;
            _invRate = 1f / sampleRate;
            _voices = new Voice[Math.Max(1, maxVoices)];
            for (int i = 0; i < _voices.Length; i++) _voices[i] = new Voice();
            for (int i = 0; i < 16; i++)
                _channels[i] = new Channel { Index = i };
            Reset();
        }

        public void SetBank(SoundBank bank)
        {
            Bank = bank ?? BuiltinBank.Create();
            Reset();
        }

        /// <summary>All controllers back to power-on state and stop every note.</summary>
        public void Reset()
        {
            // Voices stop at once with no release tail, so a reset never leaves notes ringing on
            // the new bank.
            foreach (var v in _voices) v.Active = false;
            foreach (var c in _channels)
            {
                c.Program = 0;
                c.BankMsb = c.BankLsb = 0;
                c.ResetControllers();
                c.Instrument = Bank.Find(0, 0, c.IsDrum);
            }
        }

        // ------------------------------------------------------------------
        // Event processing.  These take effect from the next render on.
        // ------------------------------------------------------------------

        public void Process(int status, int data1, int data2)
        {
            int ch = status & 0x0F;
            switch (status & 0xF0)
            {
                case 0x80: NoteOff(ch, data1); break;
                case 0x90:
                    // A note-on with velocity 0 is a note-off, as MIDI running status relies on.
                    if (data2 == 0) NoteOff(ch, data1);
                    else NoteOn(ch, data1, data2);
                    break;
                case 0xB0: ControlChange(ch, data1, data2); break;
                case 0xC0: ProgramChange(ch, data1); break;
                // The two 7-bit data bytes form the 14-bit bend, LSB first; the centre is 8192.
                case 0xE0: PitchBend(ch, (data2 << 7) | data1); break;
                // Poly / channel pressure: ignored.
            }
        }

        public void ProgramChange(int ch, int program)
        {
            var c = _channels[ch & 0x0F];
            c.Program = program & 0x7F;
            // On a drum channel the program number selects a *kit* and never a
            // region; on a melodic channel it is one of the 128.
            c.Instrument = c.IsDrum
                ? Bank.Find(0, c.Program, true)
                : Bank.Find(c.BankMsb * 128 + c.BankLsb, c.Program, false);
        }

        public void PitchBend(int ch, int value14)
            => _channels[ch & 0x0F].Bend = Math.Max(0, Math.Min(16383, value14));

        public void ControlChange(int ch, int cc, int value)
        {
            var c = _channels[ch & 0x0F];
            switch (cc)
            {
                case 0: c.BankMsb = value; break;
                case 32: c.BankLsb = value; break;
                case 1: c.Mod = value; break;
                case 7: c.Volume = value; c.Update(); break;
                case 10: c.Pan = value; c.Update(); break;
                case 11: c.Expression = value; c.Update(); break;
                case 64:
                    c.Sustain = value >= 64;
                    // Lifting the pedal releases only the notes that got their note-off while it
                    // was down.
                    if (!c.Sustain)
                        foreach (var v in _voices)
                            if (v.Active && v.Channel == c.Index && v.Sustained)
                            {
                                v.Sustained = false;
                                Release(v);
                            }
                    break;
                case 98: case 99: // NRPN select: deselect any RPN
                    c.RpnMsb = c.RpnLsb = 127;
                    break;
                case 101: c.RpnMsb = value; break;
                case 100: c.RpnLsb = value; break;
                case 6: c.DataMsb = value; ApplyRpn(c); break;
                case 38: c.DataLsb = value; ApplyRpn(c); break;
                case 120: // all sound off — silence, no release tail
                    foreach (var v in _voices)
                        if (v.Active && v.Channel == c.Index) v.Active = false;
                    break;
                case 121: c.ResetControllers(); ControlChange(ch, 64, 0); break;
                case 123: case 124: case 125: case 126: case 127:
                    AllNotesOff(c.Index);
                    break;
            }
        }

        static void ApplyRpn(Channel c)
        {
            // RPN 0 is pitch-bend sensitivity: MSB semitones, LSB cents.
            // RPN 1 is fine tune around an 8192 centre, RPN 2 coarse tune around 64.
            if (c.RpnMsb != 0) return;
            switch (c.RpnLsb)
            {
                case 0:
                    // E.g. MSB 2 and LSB 0 give 200 cents, the power-on range of two semitones.
                    c.BendRangeCents = c.DataMsb * 100 + c.DataLsb;
                    break;
                case 1:
                    // The 14-bit value 8192 gives 0 cents; 0 and 16383 give about -100 and +100
                    // cents.
                    c.FineTuneCents = ((c.DataMsb << 7 | c.DataLsb) - 8192) / 8192f * 100f;
                    break;
                case 2:
                    c.CoarseTuneCents = (c.DataMsb - 64) * 100f;
                    break;
            }
        }

        public void AllNotesOff(int ch = -1)
        {
            foreach (var v in _voices)
                if (v.Active && (ch < 0 || v.Channel == ch))
                {
                    v.Sustained = false;
                    Release(v);
                }
            // Only the global form clears every pedal; a per-channel all-notes-off leaves the
            // channel's Sustain as it was.
            if (ch < 0)
                foreach (var c in _channels) c.Sustain = false;
        }

        /// <summary>Hard kill: no release tails.  For stop, seek, and device loss.</summary>
        public void AllSoundOff()
        {
            foreach (var v in _voices) v.Active = false;
        }

        public void NoteOff(int ch, int key)
        {
            var c = _channels[ch & 0x0F];
            // A held-but-sustained note keeps sounding until the pedal lifts;
            // it already received its note-off from the sequencer.
            foreach (var v in _voices)
                if (v.Active && v.Channel == c.Index && v.Key == key && !v.Released)
                {
                    // A note-off under the pedal only marks the voice; it is released when CC64
                    // drops below 64.
                    if (c.Sustain) v.Sustained = true;
                    else Release(v);
                }
        }

        public void NoteOn(int ch, int key, int velocity)
        {
            var c = _channels[ch & 0x0F];
            var inst = c.Instrument;
            // With no instrument on the channel, or velocity 0, nothing sounds and no voices are
            // released.
            if (inst == null || velocity <= 0) return;
            key &= 0x7F;
            velocity = Math.Min(127, velocity);

            // A retrigger of the same key cuts the previous instance first —
            // piano and guitar both rely on this, and without it the sustain
            // pedal produces an ever-growing pile of the same note.
            foreach (var v in _voices)
                if (v.Active && v.Channel == c.Index && v.Key == key && !v.Released)
                {
                    v.Sustained = false;
                    Release(v);
                }

            // Resolve every region once.  A key press can match several
            // regions (layered velocities); each becomes its own voice.
            var regions = inst.Regions;
            // The age is taken before any voice starts, so voices this call starts get a newer age
            // than this.
            long age = _age;
            for (int i = 0; i < regions.Length; i++)
            {
                var r = regions[i];
                // Regions with no sample data are skipped, so a note can start no voice at all.
                if (!r.Matches(key, velocity) || r.Data == null) continue;

                if (r.ExclusiveClass != 0)
                    foreach (var v in _voices)
                        if (v.Active && v.Channel == c.Index
                            && v.Region.ExclusiveClass == r.ExclusiveClass
                            && v.Age <= age)
                            v.Kill();

                // One voice per matching region; with layered regions a single key can steal
                // several slots.
                StartVoice(Allocate(), c, r, key, velocity);
            }
        }

        Voice Allocate()
        {
            // Prefer a free slot; failing that, steal the voice closest to
            // silence among those already released; failing that, the oldest.
            // Stealing an active sustain is always the last resort — it clicks.
            Voice best = null;
            // A free slot always wins, regardless of how quiet the released voices are.
            foreach (var v in _voices)
                if (!v.Active) return v;

            float bestAmp = float.MaxValue;
            foreach (var v in _voices)
                if (v.Released && v.LastAmp < bestAmp) { bestAmp = v.LastAmp; best = v; }
            if (best != null) return best;

            long oldest = long.MaxValue;
            // Age grows on every start, so the lowest Age is the voice started longest ago.
            foreach (var v in _voices)
                if (v.Age < oldest) { oldest = v.Age; best = v; }
            return best;
        }

        void StartVoice(Voice v, Channel c, Region r, int key, int velocity)
        {
            v.Active = true;
            v.Channel = c.Index;
            v.Key = key;
            v.Region = r;
            v.Age = ++_age;
            v.Released = v.Sustained = false;
            v.Looping = r.Loop != LoopMode.None;
            v.Pos = r.Start;
            // The resampling ratio is taken once here rather than per block.
            v.RateRatio = (double)r.SampleRate / SampleRate;

            // ScaleTuning is cents per key; at 100 each key away from RootKey shifts one semitone.
            v.BaseCents = (key - r.RootKey) * r.ScaleTuning + r.TuneCents;

            // Velocity follows a square law: perceived loudness is roughly
            // linear in velocity.
            float vel = velocity / 127f;
            // Dividing by 32768 turns 16-bit sample values into the float range; e.g. velocity 64
            // gives about 0.254 before attenuation.
            v.NoteGain = (vel * vel) * DbToAmp(r.AttenuationDb) / 32768f;

            v.PrevL = v.PrevR = 0f;
            v.LfoPhase = 0f;
            v.LfoDelay = r.LfoDelaySec;
            v.LastAmp = 0f;

            // Hold and decay scale with the key's distance from key 60.
            v.Stage = Stage.Delay;
            v.StageTime = r.DelaySec;
            v.Level = 0f;
            v.AttDb = 96f;
            v.Attack = r.AttackSec;
            // Each KeyTc unit is a cent of doubling per key; e.g. HoldKeyTc -100 at key 72 halves
            // the hold time.
            v.Hold = (r.HoldKeyTc != 0f && r.HoldSec > 0f) ? r.HoldSec * MathF.Pow(2f, r.HoldKeyTc * (key - 60) / 1200f) : r.HoldSec;
            v.Decay = r.DecayKeyTc != 0f ? r.DecaySec * MathF.Pow(2f, r.DecayKeyTc * (key - 60) / 1200f) : r.DecaySec;
            v.SustainDb = r.SustainDb;
            // A floor of 6 ms on the release stops a zero release from clicking and from dividing
            // by zero in Advance.
            v.ReleaseTime = Math.Max(0.006f, r.ReleaseSec);
        }

        void Release(Voice v)
        {
            if (v.Released) return;
            v.Released = true;
            v.EnterRelease();
            // Loop-until-release regions: the note-off ends the *loop*, not the
            // sound — the remainder of the sample plays out.
            if (v.Region.Loop == LoopMode.UntilRelease) v.Looping = false;
        }

        static float DbToAmp(float db) => MathF.Pow(10f, -db / 20f);

        /// <summary>Mix exactly <paramref name="frames"/> frames into the buffer.</summary>
        public void Render(float[] interleaved, int frames)
            => Render(interleaved, 0, frames, 2);

        /// <summary>
        /// Mix <paramref name="frames"/> frames into
        /// <paramref name="buffer"/> at <paramref name="offset"/>, interleaved at
        /// <paramref name="channels"/> samples per frame, left then right; channels
        /// beyond the stereo pair are written as silence, and a single channel
        /// receives the average of left and right.
        /// </summary>
        public void Render(float[] buffer, int offset, int frames, int channels)
        {
            // With no channels there is nothing to write, so the call returns without advancing
            // the voices.
            if (channels < 1) return;
            int o = offset;
            while (frames > 0)
            {
                // Audio is mixed in blocks of at most MaxBlock frames, since the mix buffers hold
                // only that many; envelopes and LFOs step once per block.
                int block = Math.Min(frames, MaxBlock);
                Array.Clear(_mixL, 0, block);
                Array.Clear(_mixR, 0, block);

                for (int i = 0; i < _voices.Length; i++)
                    if (_voices[i].Active) RenderVoice(_voices[i], block);

                // One master/headroom level for the whole mix, then a soft-clip knee
                // so a dense passage that overshoots the float range saturates smoothly
                // rather than clipping hard.  The level and its soft ceiling are
                // independent knobs (MasterVolume, Headroom).
                float hr = Headroom * MasterVolume;
                float peak = Peak;
                for (int i = 0; i < block; i++)
                {
                    // Peak is taken after the gain and before the clip, so it shows by how much
                    // the mix would exceed the range.
                    float l = _mixL[i] * hr, r = _mixR[i] * hr;
                    float al = Math.Abs(l), ar = Math.Abs(r);
                    if (al > peak) peak = al;
                    if (ar > peak) peak = ar;
                    // The soft clip starts only above Knee; below it samples pass through
                    // unchanged.
                    if (al > Knee) l = SoftClip(l, al);
                    if (ar > Knee) r = SoftClip(r, ar);
                    if (channels == 2) { buffer[o] = l; buffer[o + 1] = r; }
                    else if (channels == 1) buffer[o] = 0.5f * (l + r);
                    else
                    {
                        buffer[o] = l; buffer[o + 1] = r;
                        for (int c = 2; c < channels; c++) buffer[o + c] = 0f;
                    }
                    o += channels;
                }
                Peak = peak;

                frames -= block;
            }
        }

        static float SoftClip(float x, float ax)
        {
            // Pass below the knee; tanh-compress toward ±1 above it.
            float a = Knee + (1f - Knee) * MathF.Tanh((ax - Knee) / (1f - Knee));
            return x < 0f ? -a : a;
        }

        void RenderVoice(Voice v, int n)
        {
            var c = _channels[v.Channel];
            var r = v.Region;
            float dt = n * _invRate;

            float amp = v.Advance(dt);
            // Advance returns -1 once the envelope has gone silent; the block is still mixed at
            // zero amplitude so the gain ramps down to it, then the voice is freed.
            bool done = amp < 0f;
            if (done) { amp = 0f; }
            v.LastAmp = amp;

            // Vibrato: the region's LFO depth plus the mod-wheel depth, once the
            // LFO delay has run out.
            float cents = v.BaseCents + c.PitchCents;
            float modCents = r.LfoToPitchCents + r.ModToPitchCents * (c.Mod / 127f);
            if (modCents != 0f)
            {
                if (v.LfoDelay > 0f) v.LfoDelay -= dt;
                else
                {
                    v.LfoPhase += r.LfoHz * dt;
                    // Only the fractional part is kept so the phase stays in 0..1 and float
                    // precision holds over long notes.
                    if (v.LfoPhase >= 1f) v.LfoPhase -= (int)v.LfoPhase;
                    cents += modCents * MathF.Sin(v.LfoPhase * (float)(Math.PI * 2));
                }
            }
            // Cents become a frequency ratio; e.g. +1200 cents doubles the read rate.
            double rate = v.RateRatio * MathF.Pow(2f, cents / 1200f);

            float pan = c.PanValue + r.Pan;
            if (pan < -1f) pan = -1f; else if (pan > 1f) pan = 1f;
            // Constant-power pan: the two gains are cos/sin of (pan + 1)·π/4.
            float th = (pan + 1f) * (MathF.PI / 4f);
            float gain = amp * v.NoteGain * c.Gain;
            float tl = gain * MathF.Cos(th), tr = gain * MathF.Sin(th);

            // Per-sample gains ramp from where the previous block ended to where
            // this one does, so a stage change or pedal release never produces a
            // discontinuity.
            float l0 = v.PrevL, r0 = v.PrevR;
            // Gains ramp linearly over the n samples; e.g. PrevL 0.2, target 0.6, n 64 adds
            // 0.00625 per sample, so the last sample lands exactly on the target.
            float dl = (tl - l0) / n, dr = (tr - r0) / n;
            v.PrevL = tl; v.PrevR = tr;

            var data = r.Data;
            double pos = v.Pos;
            int end = r.End, loopStart = r.LoopStart, loopEnd = r.LoopEnd;
            double loopLen = loopEnd - loopStart;
            bool looping = v.Looping;
            // The loop wraps p1 back by one loop length, so interpolation across loopEnd reads
            // from loopStart rather than past the loop; e.g. loopStart 100, loopEnd 200, p0 199
            // gives p1 100.
            var mixL = _mixL; var mixR = _mixR;

            for (int i = 0; i < n; i++)
            {
                int p0 = (int)pos;
                float frac = (float)(pos - p0);
                int p1 = p0 + 1;
                if (looping)
                {
                    if (p1 >= loopEnd) p1 -= loopEnd - loopStart;
                }
                else if (p1 >= end) p1 = end - 1;

                float a = data[p0];
                float s = a + (data[p1] - a) * frac;

                l0 += dl; r0 += dr;
                mixL[i] += s * l0;
                mixR[i] += s * r0;

                pos += rate;
                // A while rather than an if, because at a high pitch ratio a single step can cross
                // the loop more than once.
                if (looping)
                {
                    while (pos >= loopEnd) pos -= loopLen;
                }
                else if (pos >= end)
                {
                    done = true;
                    break;
                }
            }
            v.Pos = pos;
            if (done) v.Active = false;
        }

        enum Stage : byte { Delay, Attack, Hold, Decay, Sustain, Release }

        sealed class Channel
        {
            public int Index;
            public int Program;
            public int BankMsb, BankLsb;
            public int Volume = 100;       // CC7
            public int Expression = 127;   // CC11
            public int Pan = 64;           // CC10
            public int Mod;                // CC1
            public int Bend = 8192;        // 14-bit, centre
            public float BendRangeCents = 200f;
            public float FineTuneCents, CoarseTuneCents;
            public bool Sustain;
            public int RpnMsb = 127, RpnLsb = 127;
            public int DataMsb, DataLsb;
            public Instrument Instrument;
            public float Gain, PanValue;

            public bool IsDrum => Index == MidiSynth.DrumChannel;

            public void ResetControllers()
            {
                Volume = 100;
                Expression = 127;
                Pan = 64;
                Mod = 0;
                Bend = 8192;
                BendRangeCents = 200f;
                FineTuneCents = CoarseTuneCents = 0f;
                Sustain = false;
                RpnMsb = RpnLsb = 127;
                DataMsb = DataLsb = 0;
                Update();
            }

            public void Update()
            {
                float v = Volume / 127f, e = Expression / 127f;
                // Volume and expression follow a square law each; e.g. CC7 100 with CC11 127 gives
                // about 0.62.
                Gain = v * v * e * e;
                // CC10 64 is centre, 1 is about -1 and 127 is +1; 0 maps straight to -1.
                PanValue = Pan <= 0 ? -1f : (Pan - 64) / 63f;
                if (PanValue > 1f) PanValue = 1f;
            }

            /// <summary>
            /// E.g. Bend 16383 with the 200-cent range gives about +200 cents.
            /// </summary>
            public float PitchCents => (Bend - 8192) / 8192f * BendRangeCents + FineTuneCents + CoarseTuneCents;
        }

        sealed class Voice
        {
            public bool Active, Released, Sustained, Looping;
            public int Channel, Key;
            public long Age;
            public Region Region;

            public double Pos;
            public double RateRatio;
            public float BaseCents;
            public float NoteGain;
            public float PrevL, PrevR;
            public float LastAmp;

            public float LfoPhase;
            public float LfoDelay;

            public Stage Stage;
            public float StageTime;
            public float Level;      // 0..1 linear (delay and attack)
            public float AttDb;      // attenuation above full, for the ear-shaped stages
            public float Attack, Hold, Decay, SustainDb, ReleaseTime;

            /// <summary>
            /// Begin the release.  During delay and attack the level is linear, so it
            /// is converted to attenuation first and the release starts from the
            /// current output.
            /// </summary>
            public void EnterRelease()
            {
                if (Stage == Stage.Delay || Stage == Stage.Attack)
                    AttDb = Level > 1.58e-5f ? -20f * MathF.Log10(Level) : 96f;
                Stage = Stage.Release;
            }

            /// <summary>
            /// Cut a voice with a fast fixed-rate release; a loop that is not
            /// continuous stops, so the tail decays rather than drones.
            /// </summary>
            public void Kill()
            {
                Released = true;
                // A continuous loop keeps looping while it fades; any other loop mode plays out
                // its sample instead.
                Looping = Looping && Region.Loop == LoopMode.Continuous;
                ReleaseTime = 0.005f;
                EnterRelease();
            }

            /// <summary>
            /// Advance the envelope by <paramref name="dt"/> seconds and return its
            /// linear amplitude, or -1 once the voice has gone silent.
            /// </summary>
            public float Advance(float dt)
            {
                while (true)
                {
                    switch (Stage)
                    {
                        case Stage.Sustain:
                            return DbToAmp(AttDb);

                        case Stage.Delay:
                            if (StageTime > dt) { StageTime -= dt; return 0f; }
                            // The leftover dt moves on to the attack, so a short delay that ends
                            // mid-block does not waste the rest of the block.
                            dt -= StageTime; Stage = Stage.Attack; Level = 0f; continue;

                        case Stage.Attack:
                            Level = Attack <= 0f ? 1f : Level + dt / Attack;
                            if (Level < 1f) return Level;
                            // The part of dt left after the level reaches 1 is carried into Hold;
                            // e.g. Attack 0.01, Level 1.2 leaves 0.002 s.
                            dt = Attack > 0f ? (Level - 1f) * Attack : dt;
                            Level = 1f; AttDb = 0f; Stage = Stage.Hold; StageTime = Hold; continue;

                        case Stage.Hold:
                            if (StageTime > dt) { StageTime -= dt; return 1f; }
                            dt -= StageTime; Stage = Stage.Decay; AttDb = 0f; continue;

                        case Stage.Decay:
                        {
                            float target = SustainDb;
                            if (Decay <= 0f) AttDb = target;
                            else AttDb += 96f * dt / Decay;
                            if (AttDb < target) return DbToAmp(AttDb);
                            // Carry the overshoot into the next stage.
                            float over = Decay > 0f ? (AttDb - target) * Decay / 96f : 0f;
                            AttDb = target;
                            // A sustain level of 96 dB or more counts as silence, so the voice
                            // ends at the end of decay and never holds.
                            if (target >= 96f) return -1f;
                            Stage = Stage.Sustain;
                            dt = over;
                            continue;
                        }
                        default:
                            // Release also runs at 96 dB per ReleaseTime; the voice is treated as
                            // finished at 90 dB.
                            AttDb += 96f * dt / ReleaseTime;
                            if (AttDb >= 90f) return -1f;
                            return DbToAmp(AttDb);
                    }
                }
            }
        }
    }
}
