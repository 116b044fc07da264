/*
 * Pairs a language code with its display name, compared by value.
 */
namespace SnipLingo.Core.Models;

public sealed record TargetLanguage(string Code, string Name);
