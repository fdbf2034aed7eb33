// Compile-only stand-in for CommunityToolkit.WinUI.Controls.MarkdownTextBlock from the
// CommunityToolkit.Labs.WinUI.Controls.MarkdownTextBlock package, which is not served on the
// Linux build machines. Only the test project compiles it; MineTec.csproj references the real
// package. It holds just the members the program sets and renders nothing.
using Microsoft.UI.Xaml.Controls;

namespace CommunityToolkit.WinUI.Controls
{
    public partial class MarkdownTextBlock : Control
    {
        public string? Text { get; set; }
        public bool UseEmphasisExtras { get; set; }
        public bool UseListExtras { get; set; }
        public bool UseTaskLists { get; set; }
    }
}
