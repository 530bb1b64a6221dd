namespace ElraDor
{
    /// <summary>
    /// Test overrides. Intentionally has no effect in a real install: every override
    /// reads as null here.
    /// </summary>
    internal static class TestHooks
    {
        /// <summary>A test root that would replace Program Files; null in a real install.</summary>
        public static string? Root =>
            Env("ELRADOR_ROOT");

        /// <summary>
        /// Active follows Root. Since Env returns null for every name, Active is false.
        /// </summary>
        public static bool Active => Root is not null;

        /// <summary>A test override by name. Always null → real source.</summary>
        public static string? Env(string name) =>
            null;
    }
}
