namespace OpenAT.Sim.Missions
{
    /// <summary>
    /// Which campaign a difficulty id belongs to and what the end of a mission means
    /// for the campaign's progress: inside a campaign each won mission unlocks the
    /// next id; winning the last one, or a mission outside any campaign, leaves the
    /// stored max alone.
    /// </summary>
    public static class MissionProgress
    {
        /// <summary>The campaign a difficulty id belongs to.</summary>
        public static Campaign CampaignOf(int difficulty)
        {
            if (Mission.IsBase(difficulty)) return Campaign.Base;
            if (Mission.IsAddOn(difficulty)) return Campaign.AddOn;
            if (Mission.IsAtfs(difficulty)) return Campaign.Atfs;
            return Campaign.None;
        }

        /// <summary>The campaign's first (default) mission id.</summary>
        public static int First(Campaign c)
        {
            switch (c)
            {
                // Campaign ids are not contiguous across campaigns: base 0..5, add-on 11..20, the
                // third 41..50.
                case Campaign.Atfs: return 41;
                case Campaign.AddOn: return 11;
                case Campaign.Base: return 0;
                default: return -1;
            }
        }

        /// <summary>The campaign's last mission id.</summary>
        public static int Last(Campaign c)
        {
            switch (c)
            {
                case Campaign.Atfs: return 50;
                case Campaign.AddOn: return 20;
                case Campaign.Base: return 5;
                default: return -1;
            }
        }

        /// <summary>
        /// The campaign's default maximum: the campaign's first mission.
        /// </summary>
        public static int DefaultMax(Campaign c)
        {
            return First(c);
        }

        /// <summary>
        /// The id unlocked by winning <paramref name="difficulty"/>: the next id of its
        /// campaign, or -1 outside a campaign or after the campaign's last mission.
        /// </summary>
        public static int UnlockedByWin(int difficulty)
        {
            var c = CampaignOf(difficulty);
            // Winning the last mission, or any higher id, unlocks nothing; for example winning 20
            // gives -1.
            if (c == Campaign.None || difficulty >= Last(c)) return -1;
            return difficulty + 1;
        }

        /// <summary>The new stored max after winning <paramref name="difficulty"/> from storedMax.</summary>
        public static int MaxAfterWin(int storedMax, int difficulty)
        {
            int unlocked = UnlockedByWin(difficulty);
            // The stored max never goes down, so replaying an earlier mission keeps the later
            // unlocks; a -1 from a mission outside any campaign always leaves it as it was.
            return unlocked > storedMax ? unlocked : storedMax;
        }

        /// <summary>
        /// Whether <paramref name="difficulty"/> is locked at this stored max: only campaign
        /// members above the max are.
        /// </summary>
        public static bool IsLocked(int difficulty, int storedMax)
        {
            // Missions outside every campaign are never locked, whatever the stored max.
            return CampaignOf(difficulty) != Campaign.None && difficulty > storedMax;
        }

        /// <summary>
        /// The movie played after winning a campaign's last mission: intro/outro.smk for
        /// the base campaign's mission 5, intro/outro2.smk for the add-on campaign's
        /// mission 20 unless <paramref name="rightClick"/>; otherwise null.
        /// </summary>
        public static string OutroAfterWin(int difficulty, bool rightClick = false)
        {
            // Only the difficulty number is checked, with no check of the campaign or of a win;
            // any caller asking with 5 or 20 gets the movie.
            if (difficulty == 5) return "intro/outro.smk";
            if (difficulty == 20 && !rightClick) return "intro/outro2.smk";
            return null;
        }

        /// <summary>1-based position of a mission inside its campaign, 0 if none.</summary>
        public static int NumberInCampaign(int difficulty)
        {
            var c = CampaignOf(difficulty);
            // For example, mission 13 is number 3 of the add-on campaign, since 13 − 11 + 1 = 3.
            return c == Campaign.None ? 0 : difficulty - First(c) + 1;
        }
    }
}
