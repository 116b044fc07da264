/*
 * Carries corrected text together with the number of changes made.
 */
namespace SnipLingo.Core.Text;

public sealed record TextCorrectionResult(string Text, int ChangeCount);
