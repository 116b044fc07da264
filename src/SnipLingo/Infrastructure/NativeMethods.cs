/*
 * Declares P/Invoke signatures and constants for screen capture, global hotkeys, topmost window
 * placement, icon cleanup, working-set trimming and Credential Manager access. Imports marked
 * SetLastError let callers read Marshal.GetLastWin32Error right after a failed call. The Bool
 * return marshalling turns each Win32 BOOL into a .NET bool.
 */
using System.Runtime.InteropServices;

namespace SnipLingo.Infrastructure;

/// <summary>The Win32 functions and constants the app calls directly.</summary>
internal static class NativeMethods
{
    /// <summary>
    /// BitBlt raster codes: SRCCOPY copies the source pixels unchanged, and OR-ing in CAPTUREBLT
    /// also captures layered windows drawn over the source.
    /// </summary>
    public const uint SRCCOPY = 0x00CC0020;
    public const uint CAPTUREBLT = 0x40000000;

    /// <summary>
    /// RegisterHotKey modifier flags, with the same bit values as HotkeyModifiers.
    /// </summary>
    public const uint ModifierAlt = 0x0001;
    public const uint ModifierControl = 0x0002;
    public const uint ModifierShift = 0x0004;
    public const uint ModifierWindows = 0x0008;
    /// <summary>
    /// WM_HOTKEY, the message a registered hotkey posts to its window.
    /// </summary>
    public const int WmHotkey = 0x0312;

    /// <summary>
    /// HWND_TOPMOST for SetWindowPos. Combined with SWP_NOACTIVATE and SWP_SHOWWINDOW, the window
    /// is placed above non-topmost windows and shown without taking focus.
    /// </summary>
    public static readonly IntPtr HwndTopmost = new(-1);
    public const uint SwpNoActivate = 0x0010;
    public const uint SwpShowWindow = 0x0040;

    /// <summary>
    /// CRED_TYPE_GENERIC, CRED_PERSIST_LOCAL_MACHINE, and ERROR_NOT_FOUND, which CredRead and
    /// CredDelete set when no entry has the target.
    /// </summary>
    public const uint CredTypeGeneric = 1;
    public const uint CredPersistLocalMachine = 2;
    public const int ErrorNotFound = 1168;

    /// <summary>
    /// Blocks until the desktop compositor's next present and returns its HRESULT as an int.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmFlush();

    /// <summary>
    /// Passing -1 for both sizes asks Windows to trim the process working set.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr minimumWorkingSetSize, IntPtr maximumWorkingSetSize);

    /// <summary>
    /// The result tells whether the window was visible before the call, not whether the call
    /// succeeded.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ShowWindow(IntPtr windowHandle, int command);

    /// <summary>
    /// GetDC returns IntPtr.Zero on failure, and every DC it returns must be released through
    /// ReleaseDC with the same window handle.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr GetDC(IntPtr windowHandle);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern int ReleaseDC(IntPtr windowHandle, IntPtr deviceContext);

    [DllImport("gdi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool BitBlt(
        IntPtr destination,
        int x,
        int y,
        int width,
        int height,
        IntPtr source,
        int sourceX,
        int sourceY,
        uint rasterOperation);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyIcon(IntPtr icon);

    /// <summary>
    /// Fails when the same key and modifier combination is already registered. The id arrives as
    /// the wParam of WM_HOTKEY and is passed to UnregisterHotKey.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RegisterHotKey(IntPtr windowHandle, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterHotKey(IntPtr windowHandle, int id);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowPos(IntPtr windowHandle, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    /// <summary>CREDENTIALW; the app uses generic credentials with a byte blob.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Credential
    {
        /// <summary>
        /// Field order and types must match CREDENTIALW because the layout is sequential, and the
        /// strings marshal as UTF-16 pointers.
        /// </summary>
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        /// <summary>
        /// Blob length in bytes, paired with the raw pointer in CredentialBlob.
        /// </summary>
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    /// <summary>
    /// On success the out pointer refers to a system-allocated CREDENTIALW that the caller must
    /// free with CredFree.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CredRead(string targetName, uint type, uint flags, out IntPtr credential);

    /// <summary>
    /// The struct is passed by reference, so its strings and blob pointer must stay valid for the
    /// whole call.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CredWrite(ref Credential credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CredDelete(string targetName, uint type, uint flags);

    /// <summary>
    /// Releases the buffer that CredRead returned.
    /// </summary>
    [DllImport("advapi32.dll")]
    public static extern void CredFree(IntPtr buffer);
}
