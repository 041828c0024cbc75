namespace Rodnarok
{
    /// <summary>
    /// Where a self-test plugin hangs itself to drive tests from inside the
    /// running game.
    /// </summary>
    internal static class SelfTestHost
    {
        /// <summary>One self-test, driven a frame at a time inside the game.</summary>
        public interface IRunner
        {
            /// <summary>One frame.</summary>
            void Tick();
            /// <summary>An answer to a line of dev command, or null if the line is not the test's.</summary>
            string Answer(string typed);
        }

        /// <summary>
        /// Null until a test plugin registers, so Tick does nothing and Answer gives null in plain
        /// play. A second Register replaces the first runner rather than adding to it.
        /// </summary>
        private static IRunner _runner;

        /// <summary>The test plugin hangs its runner here.</summary>
        [ForTest] public static void Register(IRunner runner) => _runner = runner;

        /// <summary>The runner's frame.</summary>
        public static void Tick() { _runner?.Tick(); }

        /// <summary>The runner's answer to a line of dev command, or null.</summary>
        public static string Answer(string typed) { return _runner?.Answer(typed); }
    }
}
