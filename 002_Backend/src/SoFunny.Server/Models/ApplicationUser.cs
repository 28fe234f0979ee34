/*
 * Identity user keyed by Guid with a creation time and a status.
 */
using Microsoft.AspNetCore.Identity;

namespace SoFunny.Server.Models;

public class ApplicationUser : IdentityUser<Guid>
{
    public DateTime DateCreated { get; set; } = DateTime.UtcNow;
    public string Status { get; set; }
}
