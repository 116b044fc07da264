using System.Security;
using Microsoft.Win32;

namespace SnipLingo.Infrastructure;

/// <summary>
/// Starts SnipLingo with Windows through the per-user Run key; the --background argument keeps
/// the start quiet (tray only).
/// </summary>
internal sealed class StartupRegistrationService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "SnipLingo";

    /// <summary>Registry failures surface as UnauthorizedAccessException, IOException or InvalidOperationException.</summary>
    public void SetEnabled(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (!enabled)
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
                return;
            }

            var executablePath = Environment.ProcessPath
                ?? throw new InvalidOperationException("无法确定 SnipLingo 程序路径，开机启动未设置。");
            key.SetValue(ValueName, $"\"{executablePath}\" --background", RegistryValueKind.String);
        }
        catch (SecurityException exception)
        {
            throw new UnauthorizedAccessException(exception.Message, exception);
        }
    }
}
