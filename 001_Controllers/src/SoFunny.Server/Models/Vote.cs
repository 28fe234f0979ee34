/*
 * User's up or down vote; nullable PostId and CommentId let it target a post or comment.
 */
namespace SoFunny.Server.Models
{
    public class Vote
    {
        public Guid VoteId { get; set; }
        public Guid UserId { get; set; }
        public Guid? PostId { get; set; }
        public Guid? CommentId { get; set; }
        public bool IsUpvote { get; set; }
        public DateTime VotedAt { get; set; } = DateTime.UtcNow;
    }
}
