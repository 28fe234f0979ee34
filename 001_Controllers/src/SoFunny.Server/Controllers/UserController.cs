/*
 * Serves the signed-in user's own profile data, avatar and status, plus lookups of other users by
 * id; the full user list is limited to the Moderator and Admin roles. Each action opens its own
 * ApplicationDbContext and, where it needs the caller, resolves them through GetCurrentUserAsync.
 * The avatar is stored under Constants.AvatarDirectory with a random name kept in
 * ProfilePicturePath, and its content type comes from PostController.GetContentTypeFromFileName.
 * Status updates go through the same trim, HTML-encoding and banned-word screening with escalating
 * bans that PostController applies to comments.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SoFunny.Server.Data;
using SoFunny.Server.Models;

namespace SoFunny.Server.Controllers
{
    [Authorize]
    [ApiController]
    [Route("api/user")]
    public partial class UserController : ControllerBase
    {
        #region Me
        /// <summary>
        /// IsMod is true for both the Moderator and Admin roles. PostCount counts all of the user's
        /// posts, hidden ones included.
        /// </summary>
        [HttpGet("me")]
        public async Task<IActionResult> Me()
        {
            await using var db = new ApplicationDbContext(HttpContext.RequestServices.GetRequiredService<DbContextOptions<ApplicationDbContext>>());
            var user = await GetCurrentUserAsync(db);

            var postCount = await db.Posts.CountAsync(p => p.UserId == user.Id);
            return Ok(new
            {
                Username = user.UserName,
                Email = user.Email,
                CreatedAt = user.CreatedAt,
                PostCount = postCount,
                Status = user.Status,
                pinnedPostId = user.PinnedPostId,
                IsMod = user.Role == "Moderator" || user.Role == "Admin"
            });
        }
        #endregion
        #region Get Users
        /// <summary>
        /// Returns every user with email and role flags; an Admin is reported as mod as well.
        /// </summary>
        [HttpGet("list")]
        public async Task<IActionResult> GetAllUsers()
        {
            await using var db = new ApplicationDbContext(HttpContext.RequestServices.GetRequiredService<DbContextOptions<ApplicationDbContext>>());
            var user = await GetCurrentUserAsync(db);
            if (user.Role != "Moderator" && user.Role != "Admin")
                return Forbid();

            var users = await db.Users
                .Select(u => new
                {
                    userId = u.Id,
                    username = u.UserName,
                    email = u.Email,
                    admin = u.Role == "Admin",
                    mod = u.Role == "Moderator" || u.Role == "Admin",
                    status = u.Status,
                    pinnedPostId = u.PinnedPostId
                })
                .ToListAsync();

            return Ok(users);
        }
        #endregion
        #region GetUser
        /// <summary>
        /// Any signed-in user can read another user's profile by id, including email and raw role.
        /// friendCount and postCount are computed in the same query.
        /// </summary>
        [HttpGet("profile/{userId}")]
        public async Task<IActionResult> GetUserProfile(Guid userId)
        {
            await using var db = new ApplicationDbContext(HttpContext.RequestServices.GetRequiredService<DbContextOptions<ApplicationDbContext>>());

            var user = await db.Users
                .Where(u => u.Id == userId)
                .Select(u => new
                {
                    userId = u.Id,
                    username = u.UserName,
                    email = u.Email,
                    role = u.Role,
                    createdAt = u.CreatedAt,
                    friendCount = u.Friends.Count,
                    postCount = db.Posts.Count(p => p.UserId == u.Id),
                    status = u.Status,
                    pinnedPostId = u.PinnedPostId
                })
                .FirstOrDefaultAsync();

            if (user == null)
                return NotFound("User not found.");

            return Ok(user);
        }
        #endregion
        #region MyAvatar
        /// <summary>
        /// The stored file name is resolved under the avatar directory and streamed with
        /// PhysicalFile.
        /// </summary>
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

        /// <summary>
        /// Accepts only .png, .jpg or .jpeg files up to 30 MB (31,457,280 bytes). The previous
        /// avatar file is deleted before the new one is written under a fresh random name, and that
        /// name is then saved on the user.
        /// </summary>
        [HttpPost("my-avatar")]
        public async Task<IActionResult> UploadProfilePicture(IFormFile file)
        {
            if (file == null || file.Length == 0)
                return BadRequest("Invalid file.");

            await using var db = new ApplicationDbContext(HttpContext.RequestServices.GetRequiredService<DbContextOptions<ApplicationDbContext>>());
            var user = await GetCurrentUserAsync(db);

            // File size & extension check
            if (file.Length > 30 * 1024 * 1024) // 30 MB max
                return BadRequest("File is too large");
            var extension = Path.GetExtension(file.FileName)?.ToLowerInvariant();
            if (string.IsNullOrEmpty(extension) || (extension != ".png" && extension != ".jpg" && extension != ".jpeg"))
                return BadRequest("Only PNG/JPG/JPEG files are allowed");

            // Remove previous avatar from disk if exists
            if (!string.IsNullOrEmpty(user.ProfilePicturePath))
            {
                var prevPath = Path.Combine(Constants.AvatarDirectory, user.ProfilePicturePath);
                if (System.IO.File.Exists(prevPath))
                {
                    System.IO.File.Delete(prevPath);
                }
            }

            // The new name is a random name with its dot removed plus the checked extension; the
            // client's file name is not used.
            var newFileName = Path.GetRandomFileName().Replace(".", "") + extension;
            var filePath = Path.Combine(Constants.AvatarDirectory, newFileName);
            var basePath = Path.GetFullPath(Constants.AvatarDirectory);
            var fullPath = Path.GetFullPath(filePath);
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                return BadRequest("Invalid file path.");

            // Save the file
            await using (var stream = new FileStream(fullPath, FileMode.Create))
            {
                await file.CopyToAsync(stream);
            }

            user.ProfilePicturePath = newFileName;
            await db.SaveChangesAsync();

            // Returns the GET route for the avatar, not a file path, so the stored name stays on
            // the server.
            return Ok(new { Path = "api/user/my-avatar" });
        }
        #endregion
        #region SetStatus
        public class UpdateStatusModel
        {
            [Required]
            public string Status { get; set; }
        }

        /// <summary>
        /// A null status is rejected, but an empty or whitespace status clears both Status and
        /// PinnedPostId. The 500-character limit is checked on the raw text, so the stored, encoded
        /// text can be longer: "&lt;" (1 character) becomes "&amp;lt;" (4).
        /// </summary>
        [HttpPost("my-status")]
        public async Task<IActionResult> SetStatus([FromBody] UpdateStatusModel model)
        {
            if (model == null)
                return BadRequest("Model is required");

            if (model.Status == null)
                return BadRequest("Status is required");

            if (model.Status.Length > 500)
                return BadRequest("Status is too long (max 500 characters)");

            await using var db = new ApplicationDbContext(HttpContext.RequestServices.GetRequiredService<DbContextOptions<ApplicationDbContext>>());
            var user = await GetCurrentUserAsync(db);
            // Sanitize and trim
            if (model.Status != null)
                model.Status = System.Net.WebUtility.HtmlEncode(model.Status.Trim());

            // Check for empty and whitespace
            if (string.IsNullOrWhiteSpace(model.Status))
            {
                user.Status = string.Empty;
                if (user.PinnedPostId != null)
                    user.PinnedPostId = null;
                await db.SaveChangesAsync();
                return Ok();
            }

            // Load the word list
            var bannedWordsPath = Path.Combine(AppContext.BaseDirectory, "Resources", "bannedwords.txt");
            // Screening runs on the trimmed, HTML-encoded status, with the same per-call word list
            // read and substring matching as comment screening.
            var bannedWords = System.IO.File.ReadAllLines(bannedWordsPath)
                .Select(w => w.Trim().ToLower())
                .Where(w => !string.IsNullOrWhiteSpace(w))
                .ToArray();

            var lowerText = model.Status.ToLowerInvariant();
            var badWords = bannedWords.Where(w => lowerText.Contains(w)).ToList();
            if (badWords.Any())
            {
                // Violations less than 10 minutes apart build a streak that triggers tiered bans
                // of 1, 3 and 7 days and then a null end date. The counters are saved even though
                // the status is refused.
                var previousViolationDate = user.LastViolationDate ?? DateTime.UtcNow.AddYears(-1);
                if (DateTime.UtcNow - previousViolationDate < TimeSpan.FromMinutes(10))
                    user.ConsecutiveViolations++;
                else
                    user.ConsecutiveViolations = 1;
                user.LastViolationDate = DateTime.UtcNow;

                // Ban logic
                if (user.ConsecutiveViolations >= SecurityConfiguration.BadWordsBan)
                {
                    user.BannedUntil = user.UsedToBanTimes switch
                    {
                        0 => DateTime.UtcNow.AddDays(1),
                        1 => DateTime.UtcNow.AddDays(3),
                        2 => DateTime.UtcNow.AddDays(7),
                        _ => null
                    };
                    user.UsedToBanTimes++;
                    user.ConsecutiveViolations = 0;
                    await LogModerationEvent(db, null, "Banned",$"Banned for {(user.UsedToBanTimes - 1) switch { 0 => "1 day", 1 => "3 days", 2 => "7 days", _ => "forever" }}", user);
                }

                await db.SaveChangesAsync();
                return BadRequest("Status contains inappropriate content.");
            }

            user.Status = model.Status;
            await db.SaveChangesAsync();

            return Ok();
        }
        #endregion
        #region UserInfo
        /// <summary>
        /// Works like GetUserProfile, but reports admin and mod flags instead of the raw role.
        /// </summary>
        [HttpGet("user-info")]
        public async Task<IActionResult> GetUserInfo(Guid guid)
        {
            await using var db = new ApplicationDbContext(HttpContext.RequestServices.GetRequiredService<DbContextOptions<ApplicationDbContext>>());
            var user = await db.Users
                .Where(u => u.Id == guid)
                .Select(u => new
                {
                    userId = u.Id,
                    username = u.UserName,
                    email = u.Email,
                    admin = u.Role == "Admin",
                    mod = u.Role == "Moderator" || u.Role == "Admin",
                    createdAt = u.CreatedAt,
                    status = u.Status,
                    friendCount = u.Friends.Count,
                    postCount = db.Posts.Count(p => p.UserId == u.Id),
                    pinnedPostId = u.PinnedPostId
                })
                .FirstOrDefaultAsync();
            if (user == null)
                return NotFound("User not found.");
            return Ok(user);
        }
        #endregion
    }
}
