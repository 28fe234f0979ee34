/*
 * Relative folder names that startup creates for uploaded files and avatars.
 */
namespace SoFunny.Server
{
    public static class Constants
    {
        public const string UploadDirectory = "Uploads";
        public const string AvatarDirectory = "Avatars";
    }
}
