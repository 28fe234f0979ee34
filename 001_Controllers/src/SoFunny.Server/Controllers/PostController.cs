/*
 * Serves the post API: uploading an image post, reading one post with its comment tree and the
 * caller's vote, streaming the stored image with cache headers, listing featured, recent, own and
 * searched posts, sharing, and adding comments or replies. Every action opens its own
 * ApplicationDbContext from the registered options and disposes it when the action ends, so no
 * tracked entity carries over between actions. Scores are computed on each request as upvotes
 * minus downvotes, not read from a stored total. Images are saved under Constants.UploadDirectory
 * with a random name kept in Post.ImagePath, and GetPostPhoto rebuilds the path from that name and
 * checks that it stays inside the same directory.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SoFunny.Server.Data;
using SoFunny.Server.Models;

namespace SoFunny.Server.Controllers
{
    [Authorize]
    [ApiController]
    [Route("api/post")]
    public partial class PostController : ControllerBase
    {
        #region Models
        /// <summary>
        /// Input for CreateNewPost; Tags may be null, and File carries the uploaded image, whose
        /// size and extension are checked before anything is written.
        /// </summary>
        public class CreateNewPostModel
        {
            public List<string> Tags { get; set; }
            public IFormFile File { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// Input for CreateComment: when ReplyingToComment is false, Guid is the post id; when
        /// true, ParentCommentId selects the comment being answered and the post is taken from that
        /// parent.
        /// </summary>
        public class CreateCommentModel
        {
            public Guid Guid { get; set; }
            public string Text { get; set; }
            public bool ReplyingToComment { get; set; }
            public Guid? ParentCommentId { get; set; }
        }
        #endregion

        #region Post Creation

        /// <summary>
        /// Validation runs in a fixed order and returns the first failing message: presence checks,
        /// then file size, title and description length, tags, and extension. Nothing touches disk
        /// until every check has passed.
        /// </summary>
        [HttpPost("create")]
        public async Task<IActionResult> CreateNewPost(CreateNewPostModel model)
        {
            if (model == null)
                return BadRequest("Model is empty.");
            if (string.IsNullOrWhiteSpace(model.Title))
                return BadRequest("Post title is required.");
            if (string.IsNullOrWhiteSpace(model.Description))
                return BadRequest("Post description is required.");
            if (model.File == null || model.File.Length == 0)
                return BadRequest("Image file is required.");

            // This context is used only to resolve the current user; the post is saved through a
            // second context below, so the new Post links to the user only through UserId.
            await using var db = new ApplicationDbContext(HttpContext.RequestServices.GetRequiredService<DbContextOptions<ApplicationDbContext>>());
            var user = await GetCurrentUserAsync(db);

            // Read upload limits from configuration
            var maxFileSizeMb = int.TryParse(HttpContext.RequestServices.GetRequiredService<IConfiguration>()["UploadSettings:MaxFileSizeMB"], out var fileSize) ? fileSize : 20;
            // The file-size limit just read falls back to 20 MB when the setting is missing or not
            // an integer, and it is compared in bytes, so 20 gives 20 * 1024 * 1024 = 20,971,520.
            // The other limits are fixed and apply to the untrimmed input.
            const int maxTitleLength = 50;
            const int maxDescriptionLength = 500;
            const int maxTags = 5;
            const int maxTagLength = 30;

            // File size check using configuration
            if (model.File.Length > maxFileSizeMb * 1024 * 1024)
                return BadRequest($"File is too large. Maximum allowed size is {maxFileSizeMb} MB.");

            // Title and description length check
            if (model.Title.Length > maxTitleLength)
                return BadRequest($"Title cannot exceed {maxTitleLength} characters.");
            if (model.Description.Length > maxDescriptionLength)
                return BadRequest($"Description cannot exceed {maxDescriptionLength} characters.");

            // Tag limits
            if (model.Tags != null)
            {
                // Duplicates are removed before counting, so ["a", "a", "b"] counts as two tags.
                // The comparison is exact, so "Fun" and "fun" both survive here, even though both
                // are lower-cased when saved.
                model.Tags = model.Tags.Distinct().ToList();
                if (model.Tags.Count > maxTags)
                    return BadRequest($"Maximum {maxTags} tags allowed.");
                foreach (var tag in model.Tags)
                {
                    if (tag.Length > maxTagLength)
                        return BadRequest($"Each tag must be {maxTagLength} characters or less.");
                }
            }

            // Extension check
            var clientFileExtension = Path.GetExtension(model.File.FileName)?.ToLowerInvariant();
            // The extension comes from the client's file name, lower-cased, and must be in
            // SecurityConfiguration.SafeFileExtensions; a name with no extension is rejected.
            if (string.IsNullOrEmpty(clientFileExtension) ||
                !SecurityConfiguration.SafeFileExtensions.Contains(clientFileExtension))
                return BadRequest("Invalid file extension.");

            // Any exception from encoding, the disk write or the save becomes a 500 response whose
            // body is the exception message.
            try
            {
                // Sanitize input
                string safeTitle = System.Net.WebUtility.HtmlEncode(model.Title.Trim());
                // Title and description are trimmed and HTML-encoded before storage, so "<b>" is
                // stored as "&lt;b&gt;". The length limits above were checked on the raw text, not
                // on the encoded form.
                string safeDescription = System.Net.WebUtility.HtmlEncode(model.Description.Trim());

                // Randomize filename, prevent path traversal
                var serverFileName = Path.GetRandomFileName().Replace(".", "") + clientFileExtension;
                // The stored name is a random name with its dot removed plus the validated
                // extension, so the client's file name never reaches the path. For example,
                // "abc12def.x3y" with ".png" becomes "abc12defx3y.png".
                var serverFilePath = Path.Combine(Constants.UploadDirectory, serverFileName);

                // Ensure file path is inside upload dir
                string baseDir = Path.GetFullPath(Constants.UploadDirectory);
                string fullPath = Path.GetFullPath(serverFilePath);
                // The resolved path must begin with the resolved upload directory, compared
                // case-insensitively.
                if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                    return BadRequest("Invalid file path.");

                // Save to disk
                await using var stream = new FileStream(fullPath, FileMode.Create);
                // The image is written to disk before the post row is added.
                await model.File.CopyToAsync(stream);

                // Save Post to Database
                await using var postDb = new ApplicationDbContext(HttpContext.RequestServices.GetRequiredService<DbContextOptions<ApplicationDbContext>>());
                // Only the random server name goes into ImagePath. Tags are trimmed and
                // lower-cased into new Tag entities, and a null tag list gives an empty one.
                var post = new Post
                {
                    UserId = user.Id,
                    Title = safeTitle,
                    Description = safeDescription,
                    ImagePath = serverFileName,
                    Tags = model.Tags?.Select(t => new Tag { Name = t.Trim().ToLowerInvariant() }).ToList() ?? new(),
                    CreatedAt = DateTime.UtcNow
                };
                postDb.Posts.Add(post);
                await postDb.SaveChangesAsync();

                // The response points at GetPostPhoto by post id, so clients never see the stored
                // file name.
                var filePath = "/api/post/photo?postId=" + post.PostId;
                return Ok(new
                {
                    Path = filePath,
                });
            }
            catch (Exception ex)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
            }
        }
        #endregion

        #region Post Retrieval

        /// <summary>
        /// Loads the post with its tags, author and votes, plus two levels of comments with their
        /// authors and votes, in one query.
        /// </summary>
        [HttpGet("info")]
        public async Task<IActionResult> GetPostInfo(Guid postId)
        {
            await using var db = new ApplicationDbContext(HttpContext.RequestServices.GetRequiredService<DbContextOptions<ApplicationDbContext>>());
            var user = await GetCurrentUserAsync(db);
            var post = db.Posts
                .Include(p => p.Tags)
                .Include(p => p.User)
                .Include(p => p.Votes)
                .Include(p => p.Comments).ThenInclude(c => c.User)
                .Include(p => p.Comments).ThenInclude(c => c.Votes)
                .Include(p => p.Comments).ThenInclude(c => c.ChildComments).ThenInclude(cc => cc.User)
                .Include(p => p.Comments).ThenInclude(c => c.ChildComments).ThenInclude(cc => cc.Votes)
                .FirstOrDefault(p => p.PostId == postId);
            if (post == null)
                return NotFound("Post not found.");
            // A hidden post is shown only to admins or moderators (either level above zero) and to
            // its author; everyone else gets 403.
            if (post.IsHidden && !(user.AdminLevel > 0 || user.ModLevel > 0 || post.UserId == user.Id))
                return Forbid();

            // 1UP vote status for the current user for this post
            var vote = post.Votes.FirstOrDefault(v => v.UserId == user.Id);
            // "none" when the caller has not voted on this post, otherwise "up" or "down".
            var voteStatus = vote == null ? "none" : vote.IsUpvote ? "up" : "down";
            var upVotes = post.Votes.Count(v => v.IsUpvote); 
            var downVotes = post.Votes.Count(v => !v.IsUpvote);
            // For example, 7 upvotes and 2 downvotes give a score of 5.
            long score = upVotes - downVotes; // Total score for the post

            // Comments are projected as loaded. Replies are saved with their parent's PostId, so a
            // reply appears both under its parent's ChildComments and as its own entry with
            // ParentCommentId set. Each comment scores +1 per upvote and -1 per downvote.
            return Ok(new
            {
                PostId = post.PostId,
                Title = post.Title,
                Description = post.Description,
                UserId = post.UserId,
                UserName = post.User?.UserName,
                CreatedAt = post.CreatedAt,
                Score = score,
                Tags = post.Tags.Select(t => t.Name).ToList(),
                Comments = post.Comments.Select(c => new {
                    CommentId = c.CommentId,
                    UserId = c.UserId,
                    UserName = c.User?.UserName,
                    Text = c.Text,
                    CreatedAt = c.CreatedAt,
                    Score = c.Votes?.Sum(v => v.IsUpvote ? 1 : -1) ?? 0,
                    ParentCommentId = c.ParentCommentId,
                    ChildComments = (c.ChildComments ?? new List<Comment>()).Select(cc => new {
                        CommentId = cc.CommentId,
                        UserId = cc.UserId,
                        UserName = cc.User?.UserName,
                        Text = cc.Text,
                        CreatedAt = cc.CreatedAt,
                        Score = cc.Votes?.Sum(v => v.IsUpvote ? 1 : -1) ?? 0,
                        ParentCommentId = cc.ParentCommentId
                    }).ToList()
                }).ToList(),
                VoteStatus = voteStatus // "up", "down", or "none"
            });
        }

        /// <summary>
        /// Anonymous callers can fetch images of visible posts. For a hidden post the caller must
        /// be signed in and be an admin, a moderator or the author, matched by user name.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("photo")]
        public async Task<IActionResult> GetPostPhoto(Guid postId)
        {
            await using var db = new ApplicationDbContext(HttpContext.RequestServices.GetRequiredService<DbContextOptions<ApplicationDbContext>>());
            // Only the three columns needed here are read, without tracking.
            var post = await db.Posts
                .AsNoTracking()
                .Where(p => p.PostId == postId)
                .Select(p => new { p.ImagePath, p.UserId, p.IsHidden })
                .FirstOrDefaultAsync();

            if (post == null)
                return NotFound("Post not found.");
            if (post.IsHidden)
            {
                if (!(User?.Identity?.IsAuthenticated ?? false))
                    return Forbid();

                // Get current user
                var user = await db.Users
                    .AsNoTracking()
                    .Where(u => u.UserName == User.Identity.Name)
                    .Select(u => new { u.AdminLevel, u.ModLevel })
                    .FirstOrDefaultAsync();
                if (user == null)
                    return Forbid();

                var isAdmin = user.AdminLevel > 0;
                var isMod = user.ModLevel > 0;
                // Ownership is decided by comparing the signed-in name with the author's user
                // name, fetched in a second query.
                var isOwner = User.Identity.Name != null && User.Identity.Name == await db.Posts.Where(p => p.PostId == postId).Select(p => p.User.UserName).FirstOrDefaultAsync();

                if (!(isAdmin || isMod || isOwner))
                    return Forbid();
            }
            if (string.IsNullOrEmpty(post.ImagePath))
                return NotFound("Image not found.");
            var filePath = Path.Combine(Constants.UploadDirectory, post.ImagePath);
            var baseDir = Path.GetFullPath(Constants.UploadDirectory);
            var fullPath = Path.GetFullPath(filePath);
            // ImagePath is combined with the upload directory and resolved; a stored value that
            // resolves outside that directory gives 403.
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                return Forbid();

            if (!System.IO.File.Exists(fullPath))
                return NotFound("Image does not exist on server.");
            var contentType = GetContentTypeFromFileName(post.ImagePath);

            // --- Add cache headers ---
            // Cache for 1 hour, private (since images may not be public)
            Response.Headers["Cache-Control"] = "private, max-age=3600";
            // The ETag is the post id in quotes, so it does not change with the file's contents.
            Response.Headers["ETag"] = $"\"{postId}\"";

            // Last-Modified header
            var lastModified = System.IO.File.GetLastWriteTimeUtc(fullPath);
            // "R" formats the write time in the RFC 1123 form that HTTP date headers use.
            Response.Headers["Last-Modified"] = lastModified.ToString("R");

            // Check If-None-Match header for ETag
            if (Request.Headers.TryGetValue("If-None-Match", out var etag) && etag == $"\"{postId}\"")
                return StatusCode(StatusCodes.Status304NotModified);

            // Check If-Modified-Since header
            if (Request.Headers.TryGetValue("If-Modified-Since", out var ifModifiedSince) &&
                DateTime.TryParse(ifModifiedSince, out var ifModifiedSinceDate) &&
                lastModified <= ifModifiedSinceDate)
                return StatusCode(StatusCodes.Status304NotModified);

            // Both 304 checks run after the headers are set, so a 304 still carries the
            // validators. If-None-Match must equal the quoted id exactly, and If-Modified-Since
            // gives 304 when the file's write time is at or before the parsed date. Otherwise the
            // whole file is read into memory and sent with a content type chosen from its name.
            var fileBytes = await System.IO.File.ReadAllBytesAsync(fullPath);
            return File(fileBytes, contentType);
        }
        #endregion

        #region Post Listing

        /// <summary>
        /// Returns up to count visible posts ranked by score (upvotes minus downvotes), with ties
        /// broken by comment count; count defaults to 4.
        /// </summary>
        [HttpGet("featured")]
        public async Task<IActionResult> GetFeaturedPosts(int count = 4)
        {
            await using var db = new ApplicationDbContext(HttpContext.RequestServices.GetRequiredService<DbContextOptions<ApplicationDbContext>>());

            var postsQuery = db.Posts
                .Where(p => !p.IsHidden) // Only non-hidden posts
                .OrderByDescending(p => p.Votes.Sum(v => v.IsUpvote ? 1 : -1))
                .ThenByDescending(p => p.Comments.Count)
                .Take(count);

            var posts = await postsQuery
                .Select(p => new
                {
                    postId = p.PostId,
                    title = p.Title,
                    description = p.Description,
                    userid = p.UserId,
                    username = p.User.UserName,
                    createdAt = p.CreatedAt,
                    score = p.Votes.Sum(v => v.IsUpvote ? 1 : -1), // Total score for the post
                    tags = p.Tags.Select(t => t.Name).ToList()
                })
                .ToListAsync();

            return Ok(posts);
        }
        /// <summary>
        /// Checks run in this order: unknown post 404, not signed in 401, not the author 403,
        /// hidden post 400. A successful share only records a "Shared" entry through
        /// LogModerationEvent.
        /// </summary>
        [HttpPost("share/{postId}")]
        public async Task<IActionResult> SharePost(Guid postId)
        {
            await using var db = new ApplicationDbContext(HttpContext.RequestServices.GetRequiredService<DbContextOptions<ApplicationDbContext>>());
            var post = await db.Posts
                .Include(p => p.User)
                .FirstOrDefaultAsync(p => p.PostId == postId);
            if (post == null)
                return NotFound("Post not found.");
            var user = await GetCurrentUserAsync(db);
            if (user == null)
                return Unauthorized("You must be logged in to share a post.");
            if (post.UserId != user.Id)
                return StatusCode(StatusCodes.Status403Forbidden, "You do not have permission to share this post.");
            if (post.IsHidden)
                return BadRequest("You cannot share a hidden post.");
            await LogModerationEvent(db, post, "Shared", "", user);
            return Ok(new { message = "Post shared successfully." });
        }

        /// <summary>
        /// Returns the caller's posts newest first, hidden ones included, each with its score,
        /// comment count and tag names. The user name and id come from the user already loaded.
        /// </summary>
        [HttpGet("myposts")]
        public async Task<IActionResult> GetMyPosts()
        {
            await using var db = new ApplicationDbContext(HttpContext.RequestServices.GetRequiredService<DbContextOptions<ApplicationDbContext>>());
            var user = await GetCurrentUserAsync(db);

            var posts = await db.Posts
                .Where(p => p.UserId == user.Id)
                .OrderByDescending(p => p.CreatedAt)
                .Select(p => new
                {
                    p.PostId,
                    p.Title,
                    p.Description,
                    p.UserId,
                    userName = user.UserName,
                    userGuid = user.Id,
                    score = p.Votes.Sum(v => v.IsUpvote ? 1 : -1), // Total score for the post
                    p.CreatedAt,
                    commentsCount = p.Comments.Count,
                    Tags = p.Tags.Select(t => t.Name).ToList(),
                })
                .ToListAsync();

            return Ok(posts);
        }
        /// <summary>
        /// Sort choices for SearchPosts; Relevance applies no ordering at all.
        /// </summary>
        public enum PostSortOrder
        {
            Relevance,
            DateDesc,
            DateAsc,
            ScoreDesc,
            ScoreAsc
        }
        /// <summary>
        /// A query starting with '#' searches tags; any other query searches words. Both kinds then
        /// pass through optional inclusive date bounds and the chosen sort, over visible posts
        /// only.
        /// </summary>
        [HttpGet("search")]
        public async Task<IActionResult> SearchPosts(
            string query,
            PostSortOrder sortOrder = PostSortOrder.Relevance,
            DateTime? fromDate = null,
            DateTime? toDate = null)
        {
            if (string.IsNullOrWhiteSpace(query))
                return BadRequest("Query cannot be empty.");

            // Sanitize user query to allow only letters, numbers, spaces, '#' and ',' (anything else gets removed)
            string sanitizedQuery = new string(query.Trim().ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c) || c == '#' || c == ',').ToArray());

            // The query is trimmed, lower-cased and stripped to letters, digits, whitespace, '#'
            // and ','. A query made only of other characters ends up empty and is rejected. The
            // 100-character limit applies after stripping, so "  Cat!! dog " becomes "cat dog" (7
            // characters).
            if (sanitizedQuery.Length == 0)
                return BadRequest("Query cannot be empty.");

            // Restrict length
            if (sanitizedQuery.Length > 100)
                return BadRequest("Query too long.");

            List<string> tags = null;
            List<string> words = null;

            // In tag mode the query splits on commas, and each part loses surrounding spaces and
            // its leading '#'s, so "#cat, #dog" yields "cat" and "dog". Spaces inside a part are
            // kept. In word mode the query splits on spaces only.
            if (sanitizedQuery[0] == '#')
            {
                tags = sanitizedQuery.Split(',')
                    .Select(tag => tag.Trim().TrimStart('#'))
                    .Where(tag => !string.IsNullOrEmpty(tag))
                    .ToList();
            }
            else
            {
                words = sanitizedQuery.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }

            await using var db = new ApplicationDbContext(HttpContext.RequestServices.GetRequiredService<DbContextOptions<ApplicationDbContext>>());

            // Query with filters
            var postsQuery = db.Posts.Where(p => !p.IsHidden);

            // Tag filter
            if (tags != null && tags.Count > 0)
            {
                // A post matches when any of its tag names equals one of the parsed tags; both
                // sides are lower-case, since tags are lower-cased when saved.
                postsQuery = postsQuery.Where(p => p.Tags
                    .Any(t => tags.Contains(t.Name)));
            }

            // Word filter
            if (words != null && words.Count > 0)
            {
                // Every word must appear somewhere in the title, the description or a tag name, so
                // "cat dog" needs both words, but they may sit in different fields.
                postsQuery = postsQuery.Where(p =>
                    words.All(term =>
                        p.Title.ToLower().Contains(term) ||
                        p.Description.ToLower().Contains(term) ||
                        p.Tags.Any(t => t.Name.Contains(term))
                    )
                );
            }

            // Date range filter
            if (fromDate.HasValue)
                postsQuery = postsQuery.Where(p => p.CreatedAt >= fromDate.Value);
            // Like fromDate, toDate is inclusive, and either bound may be left out.
            if (toDate.HasValue)
                postsQuery = postsQuery.Where(p => p.CreatedAt <= toDate.Value);

            // Sorting
            switch (sortOrder)
            {
                case PostSortOrder.DateDesc:
                    postsQuery = postsQuery.OrderByDescending(p => p.CreatedAt);
                    break;
                case PostSortOrder.DateAsc:
                    postsQuery = postsQuery.OrderBy(p => p.CreatedAt);
                    break;
                case PostSortOrder.ScoreDesc:
                    postsQuery = postsQuery.OrderByDescending(p => p.Votes.Sum(v => v.IsUpvote ? 1 : -1));
                    break;
                case PostSortOrder.ScoreAsc:
                    postsQuery = postsQuery.OrderBy(p => p.Votes.Sum(v => v.IsUpvote ? 1 : -1));
                    break;
                default:
                    // For relevance, keep tag/word match order (no further sort)
                    break;
            }

            var posts = await postsQuery
                .Select(p => new
                {
                    postId = p.PostId,
                    title = p.Title,
                    description = p.Description,
                    userid = p.UserId,
                    username = p.User.UserName,
                    createdAt = p.CreatedAt,
                    tags = p.Tags.Select(t => t.Name).ToList(),
                    score = p.Votes.Sum(v => v.IsUpvote ? 1 : -1),
                })
                .ToListAsync();

            return Ok(posts);
        }

        /// <summary>
        /// count has no default, so a request without it binds 0 and Take(0) returns an empty list.
        /// </summary>
        [HttpGet("recent")]
        public async Task<IActionResult> GetRecentPosts(int count)
        {
            await using var db = new ApplicationDbContext(HttpContext.RequestServices.GetRequiredService<DbContextOptions<ApplicationDbContext>>());

            var posts = await db.Posts
                .Where(p => !p.IsHidden) // Only non-hidden posts
                .OrderByDescending(p => p.CreatedAt)
                .Take(count)
                .Select(p => new
                {
                    postId = p.PostId,
                    title = p.Title,
                    description = p.Description,
                    userId = p.UserId,
                    username = p.User.UserName,
                    createdAt = p.CreatedAt,
                    tags = p.Tags.Select(t => t.Name).ToList(),
                    score = p.Votes.Sum(v => v.IsUpvote ? 1 : -1) // Total score for the post
                })
                .ToListAsync();
            return Ok(posts);
        }
        #endregion

        #region Comment

        /// <summary>
        /// Runs in this order: input checks, sign-in and ban flag, a log entry for any role other
        /// than "User", banned-word screening that can escalate to a timed ban, and finally saving
        /// and logging the comment or reply.
        /// </summary>
        [HttpPost("comment")]
        public async Task<IActionResult> CreateComment(CreateCommentModel model)
        {
            if (model == null || (model.Guid == null && !model.ReplyingToComment))
                return BadRequest("Model is empty or does not contain the GUID.");
            if (string.IsNullOrWhiteSpace(model.Text))
                return BadRequest("Comment text is required.");

            await using var db = new ApplicationDbContext(HttpContext.RequestServices.GetRequiredService<DbContextOptions<ApplicationDbContext>>());
            var user = await GetCurrentUserAsync(db);
            if (user == null)
                return Unauthorized("You must be logged in to comment.");
            if (user.IsBanned)
                return BadRequest("You are banned from commenting.");

            // Check roles before moderation (stricter)
            if (user.Role != "User")
            {
                await LogModerationEvent(db, null, "Has sent a comment", model.Text, user);
            }

            // Load the word list
            var bannedWordsPath = Path.Combine(AppContext.BaseDirectory, "Resources", "bannedwords.txt");
            // The word list is read from Resources/bannedwords.txt on every call; each line is
            // trimmed and lower-cased, and blank lines are dropped. Matching is by substring, so
            // an entry also matches inside a longer word.
            var bannedWords = System.IO.File.ReadAllLines(bannedWordsPath)
                .Select(w => w.Trim().ToLower())
                .Where(w => !string.IsNullOrWhiteSpace(w))
                .ToArray();

            var lowerText = model.Text.ToLowerInvariant();
            var badWords = bannedWords.Where(w => lowerText.Contains(w)).ToList();
            if (badWords.Any())
            {
                // A violation less than 10 minutes after the previous one extends the streak;
                // otherwise the streak restarts at 1. With no earlier violation the previous date
                // defaults to a year ago, so a first violation always starts at 1.
                var previousViolationDate = user.LastViolationDate ?? DateTime.UtcNow.AddYears(-1);
                if (DateTime.UtcNow - previousViolationDate < TimeSpan.FromMinutes(10))
                    user.ConsecutiveViolations++;
                else
                    user.ConsecutiveViolations = 1;
                user.LastViolationDate = DateTime.UtcNow;

                // Ban logic
                if (user.ConsecutiveViolations >= SecurityConfiguration.BadWordsBan)
                {
                    // When the streak reaches SecurityConfiguration.BadWordsBan, a ban is set
                    // whose length grows with earlier bans: 1, 3 and then 7 days, and null after
                    // that, which the log records as "forever". The streak then resets to 0.
                    user.BannedUntil = user.UsedToBanTimes switch
                    {
                        0 => DateTime.UtcNow.AddDays(1),
                        1 => DateTime.UtcNow.AddDays(3),
                        2 => DateTime.UtcNow.AddDays(7),
                        _ => null
                    };
                    user.UsedToBanTimes++;
                    user.ConsecutiveViolations = 0;
                    // UsedToBanTimes has just been incremented, so subtracting 1 picks the same
                    // tier as the switch above.
                    await LogModerationEvent(db, null, "Banned", $"Banned for {(user.UsedToBanTimes - 1) switch { 0 => "1 day", 1 => "3 days", 2 => "7 days", _ => "forever" }}",user);
                }
                // The violation counters and any ban are saved even though the comment is refused.
                await db.SaveChangesAsync();
                return BadRequest("Comment contains inappropriate content.");
            }

            Comment newComment;

            if (!model.ReplyingToComment)
            {
                // A top-level comment attaches to the post given by Guid, with its text trimmed.
                newComment = new Comment
                {
                    PostId = model.Guid,
                    UserId = user.Id,
                    Text = model.Text.Trim(),
                    CreatedAt = DateTime.UtcNow
                };
            }
            else
            {
                // A reply takes its post from the parent comment, so its PostId always matches the
                // parent's. A missing parent returns 404 before the reply is added.
                newComment = new Comment
                {
                    UserId = user.Id,
                    Text = model.Text
                };
                await db.SaveChangesAsync();
                var parentComment = await db.Comments.FindAsync(model.ParentCommentId);
                if (parentComment == null)
                    return NotFound("Parent comment not found.");
                newComment.ParentCommentId = parentComment.CommentId;
                newComment.PostId = parentComment.PostId;
                newComment.CreatedAt = DateTime.UtcNow;

                if (parentComment.UserId != user.Id)
                {
                    // The parent comment's author is notified unless they are replying to their
                    // own comment.
                    db.Notifications.Add(new Notification
                    {
                        UserId = parentComment.UserId,
                        Message = $"{user.UserName} replied to your comment!",
                        CreatedAt = DateTime.UtcNow,
                    });
                }
            }
            db.Comments.Add(newComment);
            await db.SaveChangesAsync();
            // The log entry names the parent comment when ParentCommentId is set, and otherwise
            // the post Guid.
            if (model.ParentCommentId is not null)
                await LogModerationEvent(db, null, $"Has sent a comment on {model.ParentCommentId}", model.Text, user);
            else
                await LogModerationEvent(db, null, $"Has sent a comment on post {model.Guid}", model.Text, user);

            return Ok();
        }
        #endregion
    }
}
