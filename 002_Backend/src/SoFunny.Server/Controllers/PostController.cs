/*
 * Serves the posts API: users upload an image with a title, description and tags, then read,
 * search, share and comment on posts. CreateNewPost re-encodes the upload as PNG under the web
 * root's "posts" folder and stores that path on the Post row. GetPostPhoto later streams the file
 * back from that stored path. Read endpoints load posts through the shared ApplicationDbContext
 * with Include calls and project them into anonymous JSON objects. Every request except the photo
 * download must be authenticated, and the current user is resolved through UserManager from the
 * request's claims.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SoFunny.Server.Data;
using SoFunny.Server.Models;
using Microsoft.AspNetCore.Identity;
using SixLabors.ImageSharp;

namespace SoFunny.Server.Controllers
{
    /// <summary>
    /// The class-level Authorize applies to every action. GetPostPhoto opts out with AllowAnonymous
    /// so image URLs can be loaded without a signed-in user.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/post")]
    public class PostController : ControllerBase
    {
        private readonly IWebHostEnvironment _env;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly ApplicationDbContext _context;

        public PostController(
            IWebHostEnvironment env, 
            UserManager<ApplicationUser> userManager,
            ApplicationDbContext context)
        {
            _env = env;
            _userManager = userManager;
            _context = context;
        }

        /// <summary>
        /// Maps the request's ClaimsPrincipal to a stored user. UserManager returns null when no
        /// matching user exists, which is why the callers check for null and return Unauthorized.
        /// </summary>
        private async Task<ApplicationUser> GetCurrentUser()
        {
            return await _userManager.GetUserAsync(User);
        }

        /// <summary>
        /// Bound from the request form, since it carries an IFormFile. Tags defaults to an empty
        /// list, so a request with no tags still gives the Post a non-null collection.
        /// </summary>
        public class CreateNewPostModel
        {
            public IFormFile File { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
            public List<string> Tags { get; set; } = new();
        }

        [HttpPost("create")]
        public async Task<IActionResult> CreateNewPost(CreateNewPostModel model)
        {
            // The upload is checked before the user is looked up, so a missing or zero-length file
            // gives 400 even for a caller who would otherwise get 401.
            if (model.File == null || model.File.Length == 0)
            {
                return BadRequest("No file uploaded.");
            }

            var user = await GetCurrentUser();

            if (user == null)
                return Unauthorized();

            if (string.IsNullOrWhiteSpace(model.Title))
                return BadRequest("Title is required.");

            if (string.IsNullOrWhiteSpace(model.Description))
                return BadRequest("Description is required.");

            // Uploads go under wwwroot/posts. The folder is created on first use, so a fresh
            // deployment needs no setup step.
            string uploadsFolderPath = Path.Combine(_env.WebRootPath, "posts");

            if (!Directory.Exists(uploadsFolderPath))
            {
                Directory.CreateDirectory(uploadsFolderPath);
            }

            var post = new Post
            {
                Creator = user,
                CreatorId = user.Id,
                TimeCreated = DateTime.UtcNow,
                Score = 0,
                Tags = model.Tags,
                Comments = new List<Comment>(),
                Title = model.Title,
                Description = model.Description
            };

            // The file name is the post's Id read here, before Add and SaveChangesAsync. Readers
            // never rebuild this name: GetPostPhoto and shared posts use the full path saved in
            // PathOnDisk.
            post.PathOnDisk = Path.Combine(uploadsFolderPath, post.Id.ToString());

            // Any format ImageSharp can decode is re-encoded as PNG in memory. GetPostPhoto relies
            // on this when it always answers with the "image/png" content type.
            var image = Image.Load(model.File.OpenReadStream());
            MemoryStream memoryStream = new MemoryStream();
            image.SaveAsPng(memoryStream);
            image.Dispose();

            // SaveAsPng leaves the stream positioned at its end. Without rewinding it, CopyToAsync
            // would write an empty file.
            memoryStream.Position = 0;

            using (var stream = new FileStream(post.PathOnDisk, FileMode.Create))
            {
                await memoryStream.CopyToAsync(stream);
                stream.Flush();
            }

            // The image is on disk before the row is saved, so PathOnDisk points to an existing
            // file by the time the post can be queried.
            _context.Posts.Add(post);
            await _context.SaveChangesAsync();

            return Ok(new { id = post.Id });
        }

        [HttpGet("info")]
        public async Task<IActionResult> GetPostInfo(Guid postId)
        {
            // Loads the creator, the comments and each comment's creator in one query. The
            // response needs user names at both levels.
            var post = await _context.Posts.Include(p => p.Creator).Include(p => p.Comments).ThenInclude(c => c.Creator)
                                     .FirstOrDefaultAsync(p => p.Id == postId);

            if (post == null)
                return NotFound("Post not found.");

            var currentUser = await GetCurrentUser();

            // Fetches the caller's votes on this post and on all of its loaded comments in one
            // query. The comment Ids come from the comments already loaded above. Each target's
            // vote is then matched in memory below.
            var userVotes = await _context.Votes
                .Where(v => v.UserId == currentUser.Id && 
                           (v.TargetId == post.Id || 
                            post.Comments.Select(c => c.Id).Contains(v.TargetId)))
                .ToListAsync();

            // authUserVote is "up" when the caller's vote has IsUpvote true, "down" when it is
            // false, and null when the caller has not voted on that target.
            return Ok(new {
                id = post.Id,
                creatorId = post.Creator.Id,
                creatorName = post.Creator.UserName,
                timeCreated = post.TimeCreated,
                score = post.Score,
                tags = post.Tags,
                title = post.Title,
                description = post.Description,
                authUserVote = userVotes.FirstOrDefault(v => v.TargetId == post.Id)?.IsUpvote == true ? "up" :
                                  userVotes.FirstOrDefault(v => v.TargetId == post.Id)?.IsUpvote == false ? "down" : null,
                comments = post.Comments?.Where(x => x.Creator != null)
                            .Select(c => new {
                                id = c.Id,
                                creatorId = c.Creator.Id,
                                creatorName = c.Creator.UserName,
                                timeCreated = c.TimeCreated,
                                text = c.Text,
                                score = c.Score,
                                parentCommentId = c.ParentCommentId,
                                authUserVote = userVotes.FirstOrDefault(v => v.TargetId == c.Id)?.IsUpvote == true ? "up" :
                                                  userVotes.FirstOrDefault(v => v.TargetId == c.Id)?.IsUpvote == false ? "down" : null
                            })
            });
        }

        [AllowAnonymous]
        [HttpGet("photo")]
        public async Task<IActionResult> GetPostPhoto(Guid postId)
        {
            var post = await _context.Posts.FirstOrDefaultAsync(p => p.Id == postId);

            if (post == null)
                return NotFound("Post not found.");

            string filePath = post.PathOnDisk;

            if (!System.IO.File.Exists(filePath))
                return NotFound("File not found.");

            // PhysicalFile streams the file straight from disk. Several posts can share one path,
            // because SharePost copies PathOnDisk.
            return PhysicalFile(filePath, "image/png");
        }

        [HttpGet("featured")]
        public async Task<IActionResult> GetFeaturedPosts(int count = 4)
        {
            if (count > 50)
                return BadRequest("Count must be less than 50.");

            // "Featured" means posts created since midnight UTC today, ranked by score. With the
            // default count of 4, a post from 23:59 UTC yesterday is excluded however high it
            // scores.
            var today = DateTime.UtcNow.Date;
            
            var posts = await _context.Posts
                .Include(p => p.Creator)
                .Include(p => p.Comments)
                .Where(p => p.TimeCreated >= today)
                .OrderByDescending(p => p.Score)
                .Take(count)
                .ToListAsync();

            // commentCount is the size of the loaded Comments collection, so it counts top-level
            // comments and replies alike.
            return Ok(posts.Select(p => new
            {
                id = p.Id,
                creatorId = p.Creator.Id,
                creatorName = p.Creator.UserName,
                timeCreated = p.TimeCreated,
                score = p.Score,
                tags = p.Tags,
                title = p.Title,
                description = p.Description,
                commentCount = p.Comments?.Count
            }));
        }

        [HttpPost("share/{postId}")]
        public async Task<IActionResult> SharePost(Guid postId)
        {
            var user = await GetCurrentUser();

            if (user == null)
                return Unauthorized();

            var originalPost = await _context.Posts
                .Include(p => p.Creator)
                .FirstOrDefaultAsync(p => p.Id == postId);

            if (originalPost == null)
                return NotFound("Post not found");
            
            // Sharing creates a new Post owned by the caller with its own score and comments. It
            // reuses the original's tag list and PathOnDisk, so no image is copied and both posts
            // serve the same file.
            var sharedPost = new Post
            {
                CreatorId = user.Id,
                Creator = user,
                TimeCreated = DateTime.UtcNow,
                Score = 0,
                Tags = originalPost.Tags,
                Title = "Shared: " + originalPost.Title,
                Description = "Originally posted by " + originalPost.Creator.UserName + "\n\n" + originalPost.Description,
                PathOnDisk = originalPost.PathOnDisk
            };

            _context.Posts.Add(sharedPost);
            await _context.SaveChangesAsync();

            return Ok(new { id = sharedPost.Id });
        }

        [HttpGet("myposts")]
        public async Task<IActionResult> GetMyPosts()
        {
            var user = await GetCurrentUser();

            if (user == null)
                return Unauthorized();
            
            // Returns all of the caller's posts, newest first. This includes posts created through
            // SharePost, since those are owned by the sharer.
            var posts = await _context.Posts
                .Include(p => p.Creator)
                .Where(p => p.CreatorId == user.Id)
                .OrderByDescending(p => p.TimeCreated)
                .ToListAsync();

            return Ok(posts.Select(p => new
            {
                id = p.Id,
                creatorId = p.Creator.Id,
                creatorName = p.Creator.UserName,
                timeCreated = p.TimeCreated,
                score = p.Score,
                tags = p.Tags,
                title = p.Title,
                description = p.Description
            }));
        }

        /// <summary>
        /// Bound from the query string by the framework. Relevance is the default when the caller
        /// gives no sort order.
        /// </summary>
        public enum PostSortOrder
        {
            Relevance,
            DateDesc,
            DateAsc,
            ScoreDesc,
            ScoreAsc
        }

        [HttpGet("search")]
        public async Task<IActionResult> SearchPosts(
            string query,
            PostSortOrder sortOrder = PostSortOrder.Relevance,
            DateTime? fromDate = null,
            DateTime? toDate = null)
        {
            var postsQuery = _context.Posts.Include(p => p.Creator).Include(p => p.Comments).AsQueryable();

            // The search is case-insensitive because both the stored text and the query are
            // lowercased. A blank or missing query skips text filtering entirely and matches every
            // post.
            if (!string.IsNullOrWhiteSpace(query))
            {
                var loweredQuery = query.ToLower();
                postsQuery = postsQuery.Where(p =>
                    p.Title.ToLower().Contains(loweredQuery) ||
                    p.Description.ToLower().Contains(loweredQuery) ||
                    p.Tags.Any(t => t.ToLower().Contains(loweredQuery)) ||
                    p.Comments.Any(c => c.Text.ToLower().Contains(loweredQuery))
                );
            }

            // Both date bounds are inclusive, and each one can be given alone. For example,
            // fromDate=2 Jan and toDate=3 Jan with no time part keep posts created from 2 Jan
            // 00:00 through 3 Jan exactly 00:00.
            if (fromDate.HasValue)
                postsQuery = postsQuery.Where(p => p.TimeCreated >= fromDate.Value);

            if (toDate.HasValue)
                postsQuery = postsQuery.Where(p => p.TimeCreated <= toDate.Value);

            // Relevance sorts by score, then newer first among equal scores. The discard arm
            // covers numeric values outside the enum's five names, which fall back to newest
            // first.
            postsQuery = sortOrder switch
            {
                PostSortOrder.DateDesc => postsQuery.OrderByDescending(p => p.TimeCreated),
                PostSortOrder.DateAsc => postsQuery.OrderBy(p => p.TimeCreated),
                PostSortOrder.ScoreDesc => postsQuery.OrderByDescending(p => p.Score),
                PostSortOrder.ScoreAsc => postsQuery.OrderBy(p => p.Score),
                PostSortOrder.Relevance => postsQuery.OrderByDescending(p => p.Score).ThenByDescending(p => p.TimeCreated),
                _ => postsQuery.OrderByDescending(p => p.TimeCreated)
            };

            // The 50-row limit is applied after filtering and ordering, so it keeps the top 50 in
            // the chosen order.
            var posts = await postsQuery.Take(50).ToListAsync();

            return Ok(posts.Select(p => new
            {
                id = p.Id,
                creatorId = p.Creator.Id,
                creatorName = p.Creator.UserName,
                timeCreated = p.TimeCreated,
                score = p.Score,
                tags = p.Tags,
                title = p.Title,
                description = p.Description,
                commentCount = p.Comments?.Count
            }));
        }

        [HttpGet("recent")]
        public async Task<IActionResult> GetRecentPosts(int count)
        {
            if (count > 300)
                return BadRequest("Count must be less than 300.");

            var posts = await _context.Posts
                .Include(p => p.Creator)
                .OrderByDescending(p => p.TimeCreated)
                .Take(count)
                .ToListAsync();

            return Ok(posts.Select(p => new
            {
                id = p.Id,
                creatorId = p.Creator.Id,
                creatorName = p.Creator.UserName,
                timeCreated = p.TimeCreated,
                score = p.Score,
                tags = p.Tags,
                title = p.Title,
                description = p.Description
            }));
        }

        /// <summary>
        /// Guid is the target post's Id. ParentCommentId is only read when ReplyingToComment is
        /// true, so a parent Id sent without the flag creates a top-level comment.
        /// </summary>
        public class CreateCommentModel
        {
            public Guid Guid { get; set; }
            public string Text { get; set; }
            public bool ReplyingToComment { get; set; } = false;
            public Guid? ParentCommentId { get; set; } = null;
        }

        [HttpPost("comment")]
        public async Task<IActionResult> CreateComment(CreateCommentModel model)
        {
            var user = await GetCurrentUser();

            if (user == null)
                return Unauthorized();

            var post = await _context.Posts.FirstOrDefaultAsync(p => p.Id == model.Guid);

            if (post == null)
                return NotFound("Post not found.");

            var comment = new Comment
            {
                Creator = user,
                CreatorId = user.Id,
                Post = post,
                PostId = post.Id,
                TimeCreated = DateTime.UtcNow,
                Score = 0,
                Text = model.Text
            };

            comment.Post = post;
            comment.PostId = post.Id;

            if (model.ReplyingToComment)
            {
                // When the flag is set but ParentCommentId is null, the comparison matches no row
                // and the request ends in NotFound instead of creating a top-level comment.
                var parentComment = await _context.Comments
                    .FirstOrDefaultAsync(c => c.Id == model.ParentCommentId);

                if (parentComment == null)
                    return NotFound("Parent comment not found.");

                comment.ParentComment = parentComment;
                comment.ParentCommentId = parentComment.Id;
            }

            // The comment is saved only after the post, and any parent comment, has been found. No
            // row is written when either lookup fails.
            _context.Comments.Add(comment);
            await _context.SaveChangesAsync();

            return Ok(new { id = comment.Id });
        }
    }
}
