namespace MineTec.Models
{
    /// <summary>
    /// The main window's last position and size (window_bounds.json). Zero size means none saved.
    /// </summary>
    public class WindowBounds
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
