/*
 * Moderation entry tied to a user and, since PostId is nullable, optionally to a post.
 */
namespace SoFunny.Server.Models
{
    public class ModerationLog
    {
        public Guid ModerationLogId { get; set; }
        public Guid? PostId { get; set; }
        public Guid UserId { get; set; }
        public string Action { get; set; }
        public string Details { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
