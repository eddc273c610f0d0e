/*
 * Mutable tutorial position that the setup step, the night system, the engine and the commands
 * read and write.
 */
namespace OpenAT.Sim.Tutorial
{
    /// <summary>The tutorial position.</summary>
    public sealed class TutorialState
    {
        public bool Active;
        public int Step;
        public bool Monolog;
    }
}
