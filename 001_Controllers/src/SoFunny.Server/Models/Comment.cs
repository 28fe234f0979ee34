/*
 * Comment on a post that may answer another comment: the ForeignKey attribute binds ChildComments
 * to ParentCommentId, so a comment's replies are the comments whose ParentCommentId equals its
 * CommentId.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace SoFunny.Server.Models
{
    public class Comment
    {
        public Guid CommentId { get; set; }
        public Guid PostId { get; set; }
        public Guid UserId { get; set; }
        public ApplicationUser User { get; set; }
        public string Text { get; set; }
        public DateTime CreatedAt { get; set; }
        public Guid? ParentCommentId { get; set; }
        [ForeignKey(nameof(ParentCommentId))]
        public List<Comment> ChildComments { get; set; } = new();
        public List<Vote> Votes { get; set; } = new();
    }
}
