using System;

namespace OpenAT.View.Boot
{
    /// <summary>
    /// The process's command line, as the player gives it to the game: the View reads its own
    /// <c>-openat-*</c> switches from here.
    /// </summary>
    public static class CommandLine
    {
        /// <summary>All arguments, the program's own name first.</summary>
        public static string[] Args => _args ??= Environment.GetCommandLineArgs();
        static string[] _args;

        /// <summary>
        /// The argument after <paramref name="flag"/> (matched ignoring case), or null when the
        /// flag is absent or is the last argument.
        /// </summary>
        public static string Value(string flag)
        {
            string[] a = Args;
            for (int i = 0; i < a.Length - 1; i++)
                if (string.Equals(a[i], flag, StringComparison.OrdinalIgnoreCase))
                    return a[i + 1];
            return null;
        }
    }
}
