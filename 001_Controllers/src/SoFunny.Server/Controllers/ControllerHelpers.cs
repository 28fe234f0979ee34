using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using SoFunny.Server.Data;
using SoFunny.Server.Models;

namespace SoFunny.Server.Controllers
{
    public partial class PostController
    {
        private async Task<ApplicationUser> GetCurrentUserAsync(ApplicationDbContext db)
        {
            return await db.Users.FindAsync(Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)));
        }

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

        #region MyAvatar
        [HttpGet("my-avatar")]
        public async Task<IActionResult> GetProfilePicture()
        {
            await using var db = new ApplicationDbContext(HttpContext.RequestServices.GetRequiredService<DbContextOptions<ApplicationDbContext>>());
            var user = await GetCurrentUserAsync(db);
            if (string.IsNullOrEmpty(user.ProfilePicturePath))
                return NotFound("Avatar not found.");

            var fullPath = Path.GetFullPath(Path.Combine(Constants.AvatarDirectory, user.ProfilePicturePath));
            return PhysicalFile(fullPath, PostController.GetContentTypeFromFileName(user.ProfilePicturePath));
        }
        #endregion
    }

    public partial class VoteController
    {
        private async Task<ApplicationUser> GetCurrentUserAsync(ApplicationDbContext db)
        {
            return await db.Users.FindAsync(Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)));
        }
    }
}
