/*
 * Combinable modifier bits whose values equal the Modifier constants in NativeMethods.
 */
namespace SnipLingo.Core.Models;

[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Windows = 8
}
