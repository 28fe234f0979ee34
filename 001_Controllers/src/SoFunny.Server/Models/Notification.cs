/*
 * A text message stored for one user, with its creation time.
 */
namespace SoFunny.Server.Models
{
    public class Notification
    {
        public Guid NotificationId { get; set; }
        public Guid UserId { get; set; }
        public string Message { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
