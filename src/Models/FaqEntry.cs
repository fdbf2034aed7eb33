/*
 * One question-and-answer pair; both default to empty strings rather than null.
 */
namespace MineTec.Models;

public class FaqEntry
{
    public string Question { get; set; } = "";
    public string Answer { get; set; } = "";
} 
