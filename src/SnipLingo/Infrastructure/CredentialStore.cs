/*
 * Stores two secrets under fixed generic-credential targets: the translation keys as a JSON blob,
 * and the backend session token as raw UTF-8 text. The public methods go through the private Read,
 * Write and Delete helpers, which call the advapi32 Cred functions in NativeMethods. Read returns
 * null when no entry exists, and Delete counts a missing entry as success. The token methods are
 * virtual, so a subclass can replace them.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using SnipLingo.Services;

namespace SnipLingo.Infrastructure;

/// <summary>
/// Keeps the translation keys and the backend session token in Windows Credential Manager as
/// generic credentials. Failures other than a missing entry throw Win32Exception.
/// </summary>
internal class CredentialStore
{
    private const string TranslationCredentialsTarget = "SnipLingo/TranslationCredentials";
    private const string BackendSessionTarget = "SnipLingo/BackendSession";

    /// <summary>All 22 keys are kept as one JSON blob; nothing stored yet reads as empty keys.</summary>
    public TranslationCredentials ReadTranslationCredentials()
    {
        var json = Read(TranslationCredentialsTarget);
        // Covers both a missing entry, which reads as null, and a stored zero-length blob, which
        // reads as an empty string.
        if (string.IsNullOrEmpty(json))
        {
            return AppRuntime.EmptyTranslationCredentials;
        }

        try
        {
            // A blob holding the JSON literal null deserializes to null and falls back the same
            // way.
            return JsonSerializer.Deserialize<TranslationCredentials>(json) ?? AppRuntime.EmptyTranslationCredentials;
        }
        catch (JsonException)
        {
            return AppRuntime.EmptyTranslationCredentials;
        }
    }

    public void WriteTranslationCredentials(TranslationCredentials credentials) =>
        Write(TranslationCredentialsTarget, JsonSerializer.Serialize(credentials));

    public virtual string? ReadBackendSessionToken() => Read(BackendSessionTarget);

    /// <summary>A null or empty token deletes the stored one.</summary>
    public virtual void WriteBackendSessionToken(string? token)
    {
        if (string.IsNullOrEmpty(token))
        {
            Delete(BackendSessionTarget);
            return;
        }

        Write(BackendSessionTarget, token);
    }

    private static string? Read(string target)
    {
        // On success the pointer refers to system-allocated memory, which the finally block
        // returns with CredFree.
        if (!NativeMethods.CredRead(target, NativeMethods.CredTypeGeneric, 0, out var pointer))
        {
            // The import sets SetLastError, so the error code is read here before any other call
            // can replace it.
            int error = Marshal.GetLastWin32Error();
            if (error == NativeMethods.ErrorNotFound)
            {
                return null;
            }

            throw new Win32Exception(error);
        }

        try
        {
            var credential = Marshal.PtrToStructure<NativeMethods.Credential>(pointer);
            // An entry without a blob reads as an empty string rather than null.
            if (credential.CredentialBlobSize == 0 || credential.CredentialBlob == IntPtr.Zero)
            {
                return string.Empty;
            }

            // CredentialBlobSize counts bytes, and the copy is decoded as UTF-8 to match how Write
            // encodes it.
            var bytes = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }
        finally
        {
            NativeMethods.CredFree(pointer);
        }
    }

    private static void Write(string target, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // At least one byte is allocated, so an empty value still gets a valid pointer with a blob
        // size of 0.
        var blob = Marshal.AllocHGlobal(Math.Max(bytes.Length, 1));
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            // CredPersistLocalMachine keeps the entry for this user across logon sessions on this
            // machine.
            var credential = new NativeMethods.Credential
            {
                Type = NativeMethods.CredTypeGeneric,
                TargetName = target,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob,
                Persist = NativeMethods.CredPersistLocalMachine
            };
            // The blob must stay allocated until CredWrite returns, which is why it is freed only
            // in the finally block.
            if (!NativeMethods.CredWrite(ref credential, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            Marshal.FreeHGlobal(blob);
        }
    }

    private static void Delete(string target)
    {
        // Deleting a target that has no entry counts as success.
        if (!NativeMethods.CredDelete(target, NativeMethods.CredTypeGeneric, 0))
        {
            int error = Marshal.GetLastWin32Error();
            if (error != NativeMethods.ErrorNotFound)
            {
                throw new Win32Exception(error);
            }
        }
    }
}
