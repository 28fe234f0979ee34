/*
 * Serves JSON endpoints under api/user for reading user data, listing users, building a profile
 * with posts and an upvote total, and updating the caller's own avatar and status. The current
 * user is resolved from the request's claims through UserManager, while posts and votes are
 * queried from the EF Core context. Avatars link the actions by path: the upload writes a PNG
 * named only by the user's Id into the avatar folder under the web root, and the list, profile and
 * info actions point to or read that same path.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using SoFunny.Server.Models;
using SixLabors.ImageSharp; // for png
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SoFunny.Server.Data;
using Microsoft.AspNetCore.Hosting;

namespace SoFunny.Server.Controllers;

/// <summary>
/// The attribute covers every action, so each endpoint, including profile lookups by another user's
/// Id, needs a signed-in caller.
/// </summary>
[Authorize]
[ApiController]
[Route("api/user")]
public class UserController : ControllerBase
{
    private readonly IWebHostEnvironment _env;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ApplicationDbContext _context;

    public UserController(IWebHostEnvironment env, UserManager<ApplicationUser> userManager, ApplicationDbContext context)
    {
        _env = env;
        _userManager = userManager;
        _context = context;
    }

    /// <summary>
    /// Maps the request's claims principal to a stored ApplicationUser; callers check for null when
    /// the claims match no user.
    /// </summary>
    private async Task<ApplicationUser> GetCurrentUser()
    {
        return await _userManager.GetUserAsync(User);
    }

    [HttpGet("me")]
    public async Task<IActionResult> Me()
    {
        var user = await GetCurrentUser();
        if (user == null)
        {
            return Unauthorized();
        }
        
        return Ok(new { Id = user.Id, Username = user.UserName, DateCreated = user.DateCreated, Status = user.Status });
    }

    [HttpGet("list")]
    public async Task<IActionResult> GetAllUsers()
    {
        // The projection runs in the database; AvatarUrl is built from each Id and matches the
        // file name the upload writes, whether or not such a file exists.
        var users = await _userManager.Users
            .Select(u => new { 
                Id = u.Id, 
                UserName = u.UserName,
                DateCreated = u.DateCreated,
                AvatarUrl = string.Format("/avatar/{0}", u.Id)
            })
            .ToListAsync();

        return Ok(users);
    }

    [HttpGet("profile/{userId}")]
    public async Task<IActionResult> GetUserProfile(Guid userId)
    {
        var user = await _userManager.FindByIdAsync(userId.ToString());
        if (user == null)
        {
            return NotFound("User not found");
        }

        // Newest posts come first, and the creator name and comment count are projected in the
        // same query.
        var posts = await _context.Posts
            .Where(p => p.CreatorId == userId)
            .OrderByDescending(p => p.TimeCreated)
            .Select(p => new {
                p.Id,
                p.CreatorId,
                CreatorName = p.Creator.UserName,
                p.TimeCreated,
                p.Score,
                p.Tags,
                p.Title,
                p.Description,
                CommentCount = p.Comments.Count
            })
            .ToListAsync();

        // Counts only upvotes on Post targets whose Id is among the posts loaded above, so this
        // query depends on that list and must run after it; a user with no posts gives zero.
        var votes = await _context.Votes
            .Where(v => v.TargetType == "Post" && posts.Select(p => p.Id).Contains(v.TargetId) && v.IsUpvote)
            .CountAsync();

        return Ok(new {
            user.Id,
            user.UserName,
            user.DateCreated,
            AvatarUrl = $"/avatar/{user.Id}",
            user.Status,
            posts,
            votes
        });
    }


    [HttpPost("my-avatar")]
    public async Task<IActionResult> UploadProfilePicture(IFormFile file)
    {
        if (file == null || file.Length == 0)
        {
            return BadRequest("No file uploaded.");
        }

        // Created on first upload so the FileStream below has a folder to write into.
        var uploadsFolderPath = Path.Combine(_env.WebRootPath, "avatar");
        if (!Directory.Exists(uploadsFolderPath))
        {
            Directory.CreateDirectory(uploadsFolderPath);
        }

        var user = await GetCurrentUser();
        var userId = user.Id;
        // The name is the bare Id with no extension, matching the /avatar/{id} URLs returned by
        // the other actions.
        var filePath = Path.Combine(uploadsFolderPath, userId.ToString());

        // Convert and save as PNG
        var image = Image.Load(file.OpenReadStream());

        // Encoding into memory first means any format ImageSharp can read is stored as PNG.
        var memoryStream = new MemoryStream();
        image.SaveAsPng(memoryStream);
        image.Dispose();

        // Reset the stream position to the beginning
        memoryStream.Position = 0;

        // FileMode.Create replaces any earlier avatar for the same user.
        using (var stream = new FileStream(filePath, FileMode.Create))
        {
            await memoryStream.CopyToAsync(stream);
            stream.Flush();
        }

        return Ok(new { avatarPath = "/avatar/" + userId.ToString() });
    }

    [HttpPost("my-status")]
    public async Task<IActionResult> SetStatus([FromBody] UpdateStatusModel model)
    {
        var user = await GetCurrentUser();
        if (user == null)
        {
            return NotFound("User not found.");
        }

        // The value is stored as sent; [Required] only makes the ApiController reject a request
        // with no status before this action runs.
        user.Status = model.Status; // Update the user's status

        var result = await _userManager.UpdateAsync(user);
        if (result.Succeeded)
        {
            return Ok(new { Status = user.Status });
        }
        else
        {
            // Identity may report several failures, so their descriptions are joined into one
            // message.
            var errors = string.Join(", ", result.Errors.Select(e => e.Description));
            return BadRequest($"Failed to update status: {errors}");
        }
    }

    public class UpdateStatusModel
    {
        [Required]
        public string Status { get; set; }
    }

    [HttpGet("user-info")]
    public async Task<IActionResult> GetUserInfo(Guid guid)
    {
        var user = await _userManager.FindByIdAsync(guid.ToString());
        if (user == null)
            return NotFound();

        // Reads the same file the upload writes and returns its bytes inline as base64 instead of
        // as a URL.
        var avatarPath = Path.Combine(_env.WebRootPath, "avatar", guid.ToString());
        string avatarBase64 = null;
        if (System.IO.File.Exists(avatarPath))
        {
            var fileBytes = System.IO.File.ReadAllBytes(avatarPath);
            avatarBase64 = Convert.ToBase64String(fileBytes);
        }
        avatarBase64 = "data:image/png;base64," + avatarBase64; // assuming PNG

        return Ok(new {
            id = user.Id,
            userName = user.UserName,
            avatarBase64,
            status = user.Status
        });
    }
}
