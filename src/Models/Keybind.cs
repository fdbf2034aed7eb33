/*
 * Holds one action, the key bound to it and a description.
 */
namespace MineTec.Models
{
    public class Keybind
    {
        public string? Action { get; set; }
        public string? Key { get; set; }
        public string? Description { get; set; }
    }
}
