/*
 * Identity user keyed by Guid, adding profile, friend, role-level and violation fields; IsBanned
 * is computed from the ban fields and not stored.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.AspNetCore.Identity;

namespace SoFunny.Server.Models
{
    public class ApplicationUser : IdentityUser<Guid>
    {
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public string Status { get; set; } = string.Empty;
        public Guid? PinnedPostId { get; set; }
        public string Role { get; set; } = "User";
        public int AdminLevel { get; set; }
        public int ModLevel { get; set; }
        public List<ApplicationUser> Friends { get; set; } = new();
        public string ProfilePicturePath { get; set; }
        public DateTime? LastViolationDate { get; set; }
        public int ConsecutiveViolations { get; set; }
        /// <summary>
        /// A past date means not banned; when null, UsedToBanTimes 4 gives banned but 0 to 3 gives
        /// not banned, as for a new user.
        /// </summary>
        public DateTime? BannedUntil { get; set; }
        public int UsedToBanTimes { get; set; }

        // The fourth ban is forever and is written as BannedUntil null
        [NotMapped]
        public bool IsBanned => BannedUntil == null ? UsedToBanTimes > 3 : BannedUntil > DateTime.UtcNow;
    }
}
