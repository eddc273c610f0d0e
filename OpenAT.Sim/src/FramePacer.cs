namespace OpenAT.Sim
{
    /// <summary>
    /// EXPERIMENTAL. Smooths progress drive on displays whose refresh isn't a multiple
    /// of 50/60 Hz (e.g. 170), where wall-clock time per frame wanders (6,7,6,8…) and
    /// objects stutter. Goal: advance by whole nominal ticks per displayed frame so
    /// every frame renders an equal-spaced state.
    ///
    /// Strategy:
    ///  - Learn the real frame period with a running mean (only from frames near the
    ///    current cadence).
    ///  - Lock onto the display or target period when the learned one is close to it.
    ///  - Round each frame to whole ticks and carry the damped rounding error as a
    ///    residual; once it reaches a full tick, one tick is added or taken back.
    ///  - Outlier frames are passed through unchanged and never teach; a sustained run
    ///    of them re-learns the cadence from scratch.
    /// </summary>
    public sealed class FramePacer
    {
        // Only accept near the current believed cadence and let a sustained run of out-of-gate
        // frames re-learn from scratch (window resume/dialogs can change the real period).
        private double _nominal;        // gravity point (ms)
        /// <summary>
        /// Decays by Forget every accepted frame, so after a large rounding error only about 5% of
        /// it is lost per frame and a long-past error fades instead of forcing a payback tick much
        /// later.
        /// </summary>
        private double _residual;       // damped carried rounding error (ms)
        /// <summary>
        /// Cleared whenever the learned cadence moves more than 3% away from it, so a stale display
        /// or target period never keeps quantising frames.
        /// </summary>
        private double _locked;         // display/target period locked onto (0 = follow raw nominal)
        private int _offFrames;
        private int _learnt;
        private const double Forget = 0.95;  // residual damping: the error from a big-dt drop decays

        public double NominalMs => _nominal;

        /// <param name="realMs">Measured time since previous tick (ms).</param>
        /// <param name="displayMs">Locked-window hint (e.g. 1000/170); 0 = none.</param>
        /// <param name="targetMs">Desired nominal (e.g. 20 for 50 fps sim); 0 = none.</param>
        public double Pace(double realMs, double displayMs = 0, double targetMs = 0)
        {
            // Zero or negative frame times yield no progress and leave every learned value and the
            // residual untouched.
            if (realMs <= 0) return 0;

            // --- learn nominal (ignore vsync-miss 2x/3x and resume outliers) ---
            if (_nominal <= 0)
            {
                // The first accepted frame seeds the cadence from a hint when one is given, so
                // learning starts at the expected period instead of at one noisy sample.
                _nominal = displayMs > 0 ? displayMs
                         : targetMs > 0 ? targetMs
                         : realMs;
                _learnt = 1;
            }
            // The gate is half to one and a half times the cadence: with a nominal of 20 ms,
            // frames of 40 ms from a missed vsync fall outside and never teach.
            if (realMs < _nominal * 1.5 && realMs > _nominal * 0.5)
            {
                if (_learnt < 50) _learnt++;
                // Running mean whose weight floors at 1/50: early frames move the estimate
                // quickly, later ones by at most 2% of their deviation each.
                _nominal += (realMs - _nominal) / System.Math.Min(_learnt, 50);
                _offFrames = 0;
            }
            else if (++_offFrames > 10)
            {
                // The eleventh consecutive out-of-gate frame adopts its own time as the new
                // cadence and restarts the mean, so a lasting period change is tracked within
                // about 11 frames.
                _nominal = realMs;   // sustained dt beyond current tracking => release and re-learn
                _learnt = 1;
                _offFrames = 0;
                return realMs;
            }
            else
                return realMs;       // outlier: pass through, hold believed cadence
            // drop the lock once the learned cadence has drifted away from it
            if (_locked > 0 && !Near(_nominal, _locked, 0.03)) _locked = 0;
            // re-pick the lock when there is none or it is no longer one of the hints
            if (_locked <= 0 || (_locked != displayMs && _locked != targetMs))
                _locked = Near(_nominal, displayMs, 0.02) ? displayMs
                        : (Near(_nominal, targetMs, 0.02) ? targetMs : 0);
            double basis = _locked > 0 ? _locked : _nominal;

            // Whole ticks only: with a basis of 5.88 ms, a 7 ms frame rounds to one tick and
            // leaves 1.12 ms of error for the residual.
            double scaled = (int)System.Math.Round(realMs / basis) * basis;

            // carried residual accumulates the rounding error; a full basis of it
            // is paid back as one extra (or one fewer) tick
            _residual *= Forget;
            _residual += realMs - scaled;
            // At most one tick is added or removed per frame, and the remainder stays below one
            // basis in magnitude afterwards.
            if (_residual >= basis) { scaled += basis; _residual -= basis; }
            else if (_residual <= -basis) { scaled -= basis; _residual += basis; }
            return scaled;
        }

        /// <summary>
        /// A zero or negative centre never matches, so a missing hint can never become the lock.
        /// </summary>
        private static bool Near(double v, double c, double tolerance)
            => c > 0 && System.Math.Abs(v - c) < c * tolerance;
    }
}
