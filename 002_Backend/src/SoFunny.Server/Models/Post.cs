/*
 * Post with a creator, score, tags as plain strings, comments and a file path; each new object
 * gets a fresh random Id.
 */
namespace SoFunny.Server.Models;

public class Post
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CreatorId { get; set; }
    public ApplicationUser Creator { get; set; }
    public DateTime TimeCreated { get; set; }
    public int Score { get; set; }
    public List<string> Tags { get; set; }
    public List<Comment> Comments { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string PathOnDisk { get; set; }
}
