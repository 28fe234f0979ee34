namespace SoFunny.Server
{
    public static class SecurityConfiguration
    {
        public static readonly string[] SafeFileExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".webp" };

        // Violations in a row that ban the user
        public const int BadWordsBan = 3;
    }
}
