/*
 * A named tag, held by posts through their Tags list.
 */
namespace SoFunny.Server.Models
{
    public class Tag
    {
        public Guid TagId { get; set; }
        public string Name { get; set; }
    }
}
