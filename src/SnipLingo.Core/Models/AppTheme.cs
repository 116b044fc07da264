/*
 * Lists the colour theme choices; System is zero, the enum's default value.
 */
namespace SnipLingo.Core.Models;

public enum AppTheme
{
    System = 0,
    Light,
    Dark
}
