namespace ElraDor
{
    /// <summary>
    /// Test overrides, read from the process environment. A real install sets none of them.
    /// </summary>
    internal static class TestHooks
    {
        /// <summary>A test root that would replace Program Files; null in a real install.</summary>
        public static string? Root =>
            Env("ELRADOR_ROOT");

        /// <summary>
        /// Active follows Root: true only while ELRADOR_ROOT is set.
        /// </summary>
        public static bool Active => Root is not null;

        /// <summary>A test override by name; null when the variable is not set → real source.</summary>
        public static string? Env(string name) =>
            System.Environment.GetEnvironmentVariable(name);
    }
}
