using OpenAT.Sim.Missions;
using UnityEngine;

namespace OpenAT.View.Session
{
    /// <summary>
    /// How far the player has come in each mission campaign, kept per machine in PlayerPrefs
    /// under "OpenAT.Campaign.&lt;campaign&gt;". The rules are <see cref="MissionProgress"/>'s.
    /// </summary>
    public static class MissionProgressStore
    {
        const string Prefix = "OpenAT.Campaign.";

        /// <summary>The highest unlocked mission id of the campaign.</summary>
        public static int Max(Campaign c) => PlayerPrefs.GetInt(Prefix + c, MissionProgress.DefaultMax(c));

        /// <summary>A won mission unlocks the next one of its campaign.</summary>
        public static void RecordWin(int difficulty)
        {
            Campaign c = MissionProgress.CampaignOf(difficulty);
            if (c == Campaign.None) return;
            PlayerPrefs.SetInt(Prefix + c, MissionProgress.MaxAfterWin(Max(c), difficulty));
            PlayerPrefs.Save();
        }

        /// <summary>Unlocks every mission of every campaign.</summary>
        public static void UnlockAll()
        {
            foreach (Campaign c in new[] { Campaign.Base, Campaign.AddOn, Campaign.Atfs })
                PlayerPrefs.SetInt(Prefix + c, MissionProgress.Last(c));
            PlayerPrefs.Save();
        }
    }
}
