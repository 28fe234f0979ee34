/*
 * Looks up the signed-in user, records moderation actions and picks a file's MIME type for the
 * post, user and vote controllers. Each controller gets its own copy of the user lookup. The user
 * controller's moderation logging passes straight through to the post controller's static version.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.StaticFiles;
using SoFunny.Server.Data;
using SoFunny.Server.Models;

namespace SoFunny.Server.Controllers
{
    public partial class PostController
    {
        /// <summary>
        /// Needs an authenticated request whose name-identifier claim holds the user's Guid,
        /// because Guid.Parse throws otherwise. Returns null if no user has that id.
        /// </summary>
        private async Task<ApplicationUser> GetCurrentUserAsync(ApplicationDbContext db)
        {
            return await db.Users.FindAsync(Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)));
        }

        /// <summary>
        /// Post may be null, which stores a null PostId, but user must not be null.
        /// SaveChangesAsync also commits any other pending changes on db.
        /// </summary>
        internal static async Task LogModerationEvent(ApplicationDbContext db, Post post, string action, string details, ApplicationUser user)
        {
            db.ModerationLogs.Add(new ModerationLog
            {
                PostId = post?.PostId,
                UserId = user.Id,
                Action = action,
                Details = details,
                CreatedAt = DateTime.UtcNow,
            });
            await db.SaveChangesAsync();
        }

        internal static string GetContentTypeFromFileName(string fileName)
        {
            // Unknown or missing extensions fall back to application/octet-stream. For example,
            // "cat.png" maps to "image/png".
            return new FileExtensionContentTypeProvider().TryGetContentType(fileName, out var contentType) ? contentType : "application/octet-stream";
        }
    }

    public partial class UserController
    {
        private async Task<ApplicationUser> GetCurrentUserAsync(ApplicationDbContext db)
        {
            return await db.Users.FindAsync(Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)));
        }

        private Task LogModerationEvent(ApplicationDbContext db, Post post, string action, string details, ApplicationUser user)
        {
            return PostController.LogModerationEvent(db, post, action, details, user);
        }
    }

    public partial class VoteController
    {
        private async Task<ApplicationUser> GetCurrentUserAsync(ApplicationDbContext db)
        {
            return await db.Users.FindAsync(Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)));
        }
    }
}
