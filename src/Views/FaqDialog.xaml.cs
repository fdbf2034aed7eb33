/*
 * Fills the FAQ dialog when it is constructed, with one Expander per entry from FaqService added
 * to FaqItemsPanel. Each Expander shows the question as its header and the answer as its body.
 * Text sizes scale with the shared app font size.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MineTec.Services;

namespace MineTec.Views;

public sealed partial class FaqDialog : ContentDialog
{
    public FaqDialog()
    {
        // Must run first so FaqItemsPanel exists before entries are added.
        InitializeComponent();
        PopulateEntries();
    }

    private void PopulateEntries()
    {
        var faqService = new FaqService();
        var entries = faqService.GetEntries();
        bool isFirst = true;
        // AppFontSize 21 gives scale 1.5, so answers use 22.5 and questions 24. A missing view
        // model falls back to 14, giving scale 1.
        var fontScale = (App.SharedViewModel?.AppFontSize ?? 14.0) / 14.0;

        foreach (var entry in entries)
        {
            var answer = new TextBlock
            {
                Text = entry.Answer,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 15 * fontScale,
                LineHeight = 22 * fontScale,
                Opacity = 0.85
            };

            var question = new TextBlock
            {
                Text = entry.Question,
                FontWeight = FontWeights.SemiBold,
                FontSize = 16 * fontScale,
                TextWrapping = TextWrapping.Wrap
            };

            var expander = new Expander
            {
                Header = question,
                Content = answer,
                IsExpanded = isFirst,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };

            FaqItemsPanel.Children.Add(expander);
            // Cleared after the first pass, so only the first entry starts expanded.
            isFirst = false;
        }
    }
}
