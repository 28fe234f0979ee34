/*
 * Post with owner, title, description and image path, plus its tags, votes and comments;
 * TotalVotes is a stored number and is not computed from the Votes list.
 */
namespace SoFunny.Server.Models
{
    public class Post
    {
        public Guid PostId { get; set; }
        public Guid UserId { get; set; }
        public ApplicationUser User { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string ImagePath { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool IsHidden { get; set; }
        public int TotalVotes { get; set; }
        public List<Tag> Tags { get; set; } = new();
        public List<Vote> Votes { get; set; } = new();
        public List<Comment> Comments { get; set; } = new();
    }
}
