/*
 * Comment by a creator on a post, optionally replying to a parent comment, with a stored score and
 * creation time.
 */
namespace SoFunny.Server.Models;

public class Comment
{
    public Guid Id { get; set; }
    public Guid CreatorId { get; set; }
    public ApplicationUser Creator { get; set; }
    public Guid PostId { get; set; }
    public Post Post { get; set; }
    public Guid? ParentCommentId { get; set; }
    public Comment ParentComment { get; set; }
    public DateTime TimeCreated { get; set; }
    public int Score { get; set; }
    public string Text { get; set; }
}
