/*
 * User's vote on any target, named by TargetId plus a TargetType string.
 */
namespace SoFunny.Server.Models;

public class Vote
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid TargetId { get; set; }
    public string TargetType { get; set; }
    public bool IsUpvote { get; set; }
}
