/*
 * Registers up to two system-wide hotkeys, one for capture and one for settings, against a
 * zero-sized window created in the constructor. Registration calls RegisterHotKey with that
 * window's handle. A set of ids mirrors what the OS holds, so unregistering only calls the native
 * API for ids that were actually registered. The window's hook turns WM_HOTKEY messages into the
 * Pressed and SettingsPressed events. HotkeyText builds the display string for a modifier-and-key
 * pair.
 */
using System.Windows.Input;
using System.Windows.Interop;
using SnipLingo.Core.Models;
using SnipLingo.Infrastructure;

namespace SnipLingo.Services;

/// <summary>Owns the Windows global hotkeys used to start a capture or open settings.</summary>
internal sealed class HotkeyService : IDisposable
{
    private const int CaptureHotkeyId = 0x534C; // "SL"
    private const int SettingsHotkeyId = 0x534D; // "SM"

    private readonly HwndSource _messageSource;
    /// <summary>
    /// Holds the ids the OS accepted. The IsRegistered properties, Unregister and Dispose all read
    /// it.
    /// </summary>
    private readonly HashSet<int> _registeredIds = [];

    public HotkeyService()
    {
        var parameters = new HwndSourceParameters("SnipLingoHotkeyWindow")
        {
            Width = 0,
            Height = 0,
            WindowStyle = 0
        };
        _messageSource = new HwndSource(parameters);
        _messageSource.AddHook(WindowProcedure);
    }

    public event EventHandler? Pressed;
    public event EventHandler? SettingsPressed;

    public bool IsRegistered => _registeredIds.Contains(CaptureHotkeyId);

    public bool IsSettingsRegistered => _registeredIds.Contains(SettingsHotkeyId);

    public bool TryRegister(HotkeyModifiers modifiers, string keyName) =>
        TryRegister(CaptureHotkeyId, modifiers, keyName);

    public bool TryRegisterSettings(HotkeyModifiers modifiers, string keyName) =>
        TryRegister(SettingsHotkeyId, modifiers, keyName);

    private bool TryRegister(int id, HotkeyModifiers modifiers, string keyName)
    {
        // Any previous binding for this id is dropped first. A key name that fails to parse
        // therefore leaves the id with no hotkey at all, not the old one.
        Unregister(id);
        if (!TryGetVirtualKey(keyName, out uint virtualKey))
        {
            return false;
        }

        // The no-repeat flag stops a held-down combination from raising repeated WM_HOTKEY
        // messages.
        const uint noRepeat = 0x4000;
        uint nativeModifiers = noRepeat;
        if (modifiers.HasFlag(HotkeyModifiers.Alt)) nativeModifiers |= NativeMethods.ModifierAlt;
        if (modifiers.HasFlag(HotkeyModifiers.Control)) nativeModifiers |= NativeMethods.ModifierControl;
        if (modifiers.HasFlag(HotkeyModifiers.Shift)) nativeModifiers |= NativeMethods.ModifierShift;
        if (modifiers.HasFlag(HotkeyModifiers.Windows)) nativeModifiers |= NativeMethods.ModifierWindows;

        // Fails when another registration already holds the combination. The id is recorded only
        // on success.
        bool registered = NativeMethods.RegisterHotKey(_messageSource.Handle, id, nativeModifiers, virtualKey);
        if (registered)
        {
            _registeredIds.Add(id);
        }

        return registered;
    }

    public void Unregister() => Unregister(CaptureHotkeyId);

    public void UnregisterSettings() => Unregister(SettingsHotkeyId);

    private void Unregister(int id)
    {
        if (!_registeredIds.Remove(id))
        {
            return;
        }

        NativeMethods.UnregisterHotKey(_messageSource.Handle, id);
    }

    public void Dispose()
    {
        foreach (int id in _registeredIds.ToArray())
        {
            NativeMethods.UnregisterHotKey(_messageSource.Handle, id);
        }

        _registeredIds.Clear();
        try
        {
            _messageSource.RemoveHook(WindowProcedure);
            _messageSource.Dispose();
        }
        catch (InvalidOperationException)
        {
            // The application may already be closing our hidden hotkey window.
        }
    }

    /// <summary>
    /// Parses a WPF Key name case-insensitively; for example, "s" becomes Key.S and then virtual
    /// key 0x53. Enum.TryParse also accepts numeric strings. Key.None and keys with no virtual-key
    /// mapping are rejected, leaving virtualKey at 0.
    /// </summary>
    public static bool TryGetVirtualKey(string keyName, out uint virtualKey)
    {
        virtualKey = 0;
        if (!Enum.TryParse(keyName, true, out Key key) || key == Key.None)
        {
            return false;
        }

        int nativeKey = KeyInterop.VirtualKeyFromKey(key);
        if (nativeKey <= 0)
        {
            return false;
        }

        virtualKey = (uint)nativeKey;
        return true;
    }

    private nint WindowProcedure(nint windowHandle, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == NativeMethods.WmHotkey)
        {
            // wParam carries the id passed to RegisterHotKey. Other ids and other messages stay
            // unhandled and return zero.
            if (wParam == CaptureHotkeyId)
            {
                handled = true;
                Pressed?.Invoke(this, EventArgs.Empty);
            }
            else if (wParam == SettingsHotkeyId)
            {
                handled = true;
                SettingsPressed?.Invoke(this, EventArgs.Empty);
            }
        }

        return nint.Zero;
    }
}

/// <summary>Formats hotkeys for display, e.g. "Ctrl + Alt + S".</summary>
internal static class HotkeyText
{
    /// <summary>
    /// Modifiers appear in the fixed order Ctrl, Alt, Shift, Win, followed by the upper-cased key;
    /// for example, Control|Shift with "s" gives "Ctrl + Shift + S". The capacity of 5 fits four
    /// modifiers plus the key.
    /// </summary>
    public static string Format(HotkeyModifiers modifiers, string key)
    {
        var parts = new List<string>(5);
        if (modifiers.HasFlag(HotkeyModifiers.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(HotkeyModifiers.Windows)) parts.Add("Win");
        parts.Add(key.ToUpperInvariant());
        return string.Join(" + ", parts);
    }
}
