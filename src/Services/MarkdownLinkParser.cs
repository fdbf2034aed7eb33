using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MineTec.Services
{
    /// <summary>
    /// A run of plain text, or a link with its label in Text.
    /// </summary>
    public sealed class MarkdownSegment
    {
        public string Text { get; init; } = "";
        public string? LinkUrl { get; init; }
        public bool IsLink => LinkUrl != null;
    }

    /// <summary>
    /// Splits text on markdown links of the form [label](url); everything else stays plain text.
    /// </summary>
    public static class MarkdownLinkParser
    {
        private static readonly Regex LinkPattern = new(@"\[([^\]]+)\]\(([^)\s]+)\)", RegexOptions.Compiled);

        public static List<MarkdownSegment> Parse(string? text)
        {
            var segments = new List<MarkdownSegment>();
            if (string.IsNullOrEmpty(text))
                return segments;

            int position = 0;
            foreach (Match match in LinkPattern.Matches(text))
            {
                if (match.Index > position)
                    segments.Add(new MarkdownSegment { Text = text[position..match.Index] });
                segments.Add(new MarkdownSegment { Text = match.Groups[1].Value, LinkUrl = match.Groups[2].Value });
                position = match.Index + match.Length;
            }

            if (position < text.Length)
                segments.Add(new MarkdownSegment { Text = text[position..] });
            return segments;
        }
    }
}
