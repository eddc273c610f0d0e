using System.IO;
using OpenAT.Sim.Stats;
using UnityEngine;

namespace OpenAT.View.Session
{
    /// <summary>
    /// The highscore table the highscore screen shows, kept between runs in
    /// Application.persistentDataPath/Highscores.txt (<see cref="HighscoreTable.Serialize"/>).
    /// The scores of the games played go in as the world offers them.
    /// </summary>
    public static class HighscoreStore
    {
        static HighscoreTable _table;

        static string FilePath => Path.Combine(Application.persistentDataPath, "Highscores.txt");

        public static HighscoreTable Table => _table ?? (_table = Read());

        static HighscoreTable Read() =>
            File.Exists(FilePath) ? HighscoreTable.Parse(File.ReadAllText(FilePath)) : new HighscoreTable();

        /// <summary>A score the world offers; the table is written when it changed.</summary>
        public static void Offer(HighscoreOffered e)
        {
            if (e.Player == null || !Table.Offer(e.Player.Name, e.Session, e.Score)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, Table.Serialize());
        }
    }
}
