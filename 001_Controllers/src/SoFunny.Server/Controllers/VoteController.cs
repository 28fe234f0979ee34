/*
 * Records up and down votes on posts and comments, with at most one Vote row per user and target,
 * and notifies the target's author when someone else votes. A repeated post vote in the same
 * direction removes it, and the post's stored TotalVotes is then recomputed; crossing a score of 5
 * pins or unpins a post on the voter. A repeated comment vote is refused instead. Each request
 * uses its own ApplicationDbContext and saves in several steps.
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
    [Route("api/vote")]
    public partial class VoteController : ControllerBase
    {
        /// <summary>
        /// TargetId is a post id or a comment id, depending on the route.
        /// </summary>
        public class VoteRequest
        {
            public Guid TargetId { get; set; }
            public bool IsUpvote { get; set; }
        }

        [HttpPost("post")]
        public async Task<IActionResult> VoteOnPost([FromBody] VoteRequest request)
        {
            await using var db = new ApplicationDbContext(HttpContext.RequestServices.GetRequiredService<DbContextOptions<ApplicationDbContext>>());
            // The post is looked up before the user, and an unknown id returns 404.
            var post = await db.Posts.FirstOrDefaultAsync(p => p.PostId == request.TargetId);
            var user = await GetCurrentUserAsync(db);
            if (post == null)
                return NotFound("Post not found.");

            var vote = await db.Votes.FirstOrDefaultAsync(v => v.UserId == user.Id && v.PostId == post.PostId);
            if (vote == null)
            {
                // No previous vote, add new
                db.Votes.Add(new Vote
                {
                    UserId = user.Id,
                    PostId = post.PostId,
                    IsUpvote = request.IsUpvote
                });
            }
            else
            {
                // Voting the same direction twice removes the vote; voting the opposite direction
                // flips it and updates VotedAt.
                if (vote.IsUpvote == request.IsUpvote)
                {
                    // 1UP vote again, remove the vote (toggle off)
                    db.Votes.Remove(vote);
                }
                else
                {
                    // Switch vote
                    vote.IsUpvote = request.IsUpvote;
                    vote.VotedAt = DateTime.UtcNow;
                }
            }
            await db.SaveChangesAsync();
            // The score is recounted from the saved votes, so 6 upvotes and 1 downvote give 5. The
            // old TotalVotes is kept so that a crossing can be detected.
            var upvotes = await db.Votes.CountAsync(v => v.PostId == post.PostId && v.IsUpvote);
            var downvotes = await db.Votes.CountAsync(v => v.PostId == post.PostId && !v.IsUpvote);
            long score = upvotes - downvotes; // Total score for the post
            long oldScore = post.TotalVotes; // Get the old score from the post object
            post.TotalVotes = upvotes - downvotes; // Update the total votes count
            await db.SaveChangesAsync();

            // Rising from below 5 to 5 or more pins this post on the voting user, so 4 to 5 pins.
            // Falling from 5 or more to below 5 clears that user's pin, whatever post it held, so
            // 5 to 4 unpins.
            if (oldScore < 5 && score >= 5) // If the user voted on a post that has a high score
               user.PinnedPostId = post.PostId; // Pin the post to the user

            if (oldScore >= 5 && score < 5)
                user.PinnedPostId = null; // Unpin the post from the user
            await db.SaveChangesAsync();
            // The message uses the requested direction, whether the vote was added, switched or
            // removed.
            if (post.UserId != user.Id)
            {
                db.Notifications.Add(new Notification
                {
                    UserId = post.UserId,
                    Message = $"{user.UserName} has {(request.IsUpvote ? "1UP" :"1DOWN")} your post!",
                    CreatedAt = DateTime.UtcNow,
                });
                await db.SaveChangesAsync();
            }

            return Ok(new { Score = score });
        }

        [HttpPost("comment")]
        public async Task<IActionResult> VoteOnComment([FromBody] VoteRequest request)
        {
            await using var db = new ApplicationDbContext(HttpContext.RequestServices.GetRequiredService<DbContextOptions<ApplicationDbContext>>());
            var comment = await db.Comments
                .FirstOrDefaultAsync(c => c.CommentId == request.TargetId);
            var user = await GetCurrentUserAsync(db);
            if (comment == null)
                return NotFound("Comment not found.");

            var vote = await db.Votes.FirstOrDefaultAsync(v => v.UserId == user.Id && v.CommentId == comment.CommentId);
            if (vote == null)
            {
                // No previous vote, add new
                db.Votes.Add(new Vote
                {
                    UserId = user.Id,
                    CommentId = comment.CommentId,
                    IsUpvote = request.IsUpvote
                });
            }
            else
            {
                // Repeating the same direction on a comment returns 400, so a comment vote can be
                // switched here but not withdrawn.
                if (vote.IsUpvote == request.IsUpvote)
                {
                    return BadRequest($"You have already voted this selection for this comment.");
                }
                else
                {
                    // Switch vote
                    vote.IsUpvote = request.IsUpvote;
                    vote.VotedAt = DateTime.UtcNow;
                }
            }

            await db.SaveChangesAsync();

            // The comment's author is notified unless they voted on their own comment.
            if (comment.UserId != user.Id)
            {
                db.Notifications.Add(new Notification
                {
                    UserId = comment.UserId,
                    Message = $"{user.UserName} has {(request.IsUpvote ? "1UP" : "1DOWN")} your comment!",
                    CreatedAt = DateTime.UtcNow,
                });
                await db.SaveChangesAsync();
            }
            return Ok();
        }
    }
}
