/*
 * Holds an OCR alternative text; IsReplacement picks the tooltip wording.
 */
namespace SnipLingo.Core.Text;

public sealed record OcrCandidate(string Text, bool IsReplacement)
{
    public string ToolTip => IsReplacement ? $"替换当前字符为「{Text}」" : $"替换为「{Text}」";
}
