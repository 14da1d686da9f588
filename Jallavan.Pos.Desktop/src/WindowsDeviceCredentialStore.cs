/*
 * Stores device secrets as generic credentials in the Windows credential store through advapi32.
 * Each credential id maps to a target name that also depends on the release identity. Save copies
 * the UTF-16 secret into an unmanaged buffer for CredWrite and wipes both copies afterwards. Read
 * returns null for a missing entry and decodes the blob as UTF-16 otherwise. Delete treats a
 * missing entry as already deleted.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Jallavan.Pos.Desktop;

public sealed class WindowsDeviceCredentialStore : IDeviceCredentialStore
{
    private const int Generic = 1;
    private const int LocalMachine = 2;

    /// <summary>
    /// The field order must match the native credential structure exactly, because it is marshalled
    /// sequentially both to CredWrite and from CredRead's buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32", EntryPoint = "CredWriteW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWrite(ref NativeCredential credential, uint flags);

    [DllImport("advapi32", EntryPoint = "CredReadW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32", EntryPoint = "CredDeleteW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32", EntryPoint = "CredFree", SetLastError = true)]
    private static extern void CredFree(IntPtr buffer);

    private readonly PosReleaseIdentity release;

    public WindowsDeviceCredentialStore() : this(PosReleaseIdentity.Current) { }
    public WindowsDeviceCredentialStore(PosReleaseIdentity release) => this.release = release;
    /// <summary>
    /// The target depends on both the release identity and the id, so stores built with different
    /// identities may address different entries for the same id.
    /// </summary>
    public static string TargetName(PosReleaseIdentity release, string id) => PosChannelGuards.CentralCredentialTarget(release, id);
    private string Target(string id) => TargetName(release, id);
    public void Save(string credentialId, string secret)
    {
        var bytes = Encoding.Unicode.GetBytes(secret);
        // The secret is copied into memory the store allocates and frees itself, so it can zero
        // the bytes before releasing them.
        var blob = Marshal.AllocCoTaskMem(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var credential = new NativeCredential
            {
                Type = Generic, TargetName = Target(credentialId), CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob, Persist = LocalMachine, UserName = credentialId
            };
            if (!CredWrite(ref credential, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            // Zeroes the unmanaged buffer and the managed byte array on success and failure alike,
            // so the secret does not linger in memory.
            Marshal.Copy(new byte[bytes.Length], 0, blob, bytes.Length);
            Marshal.FreeCoTaskMem(blob);
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public string? Read(string credentialId)
    {
        if (!CredRead(Target(credentialId), Generic, 0, out var pointer))
        {
            // Error code 1168 is treated as "no such credential" and returns null; any other error
            // throws.
            if (Marshal.GetLastWin32Error() == 1168) return null;
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        try
        {
            var credential = Marshal.PtrToStructure<NativeCredential>(pointer);
            // A credential saved with an empty secret can have no blob, which is read back as an
            // empty string.
            if (credential.CredentialBlob == IntPtr.Zero) return "";
            var bytes = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, bytes, 0, bytes.Length);
            return Encoding.Unicode.GetString(bytes);
        }
        finally { CredFree(pointer); }
    }

    public void Delete(string credentialId)
    {
        // Ignoring code 1168 makes deleting a credential that does not exist a no-op.
        if (!CredDelete(Target(credentialId), Generic, 0) && Marshal.GetLastWin32Error() != 1168)
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}
