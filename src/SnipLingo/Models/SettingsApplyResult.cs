/*
 * Reports whether applying settings succeeded, with an optional error message.
 */
namespace SnipLingo.Models;

internal sealed record SettingsApplyResult(bool IsSuccess, string? ErrorMessage = null);
