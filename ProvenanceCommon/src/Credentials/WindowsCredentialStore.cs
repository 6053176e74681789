using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Provenance.Common.Win32;

namespace Provenance.Common.Credentials;

/// <summary>
/// The Windows Credential Manager, accessed through advapi32 P/Invoke.
///
/// Target names are namespaced (<c>Provenance:POL:&lt;profile&gt;</c>, <c>Provenance:SEA:&lt;profile&gt;</c>)
/// so Provenance credentials never collide with anything else on the machine; the username and the secret
/// are packed together into the entry's blob.
///
/// With a wrap key the packed bytes are sealed with DPAPI (tied to the Windows account) and the sealed bytes,
/// prefixed with a magic, are what's actually stored. Reading a credential that can't be unpacked or unsealed
/// fails cleanly rather than producing a bogus account.
/// </summary>
public sealed class WindowsCredentialStore
{
    public const string DefaultPrefix = "Provenance";

    /// <summary>Marks a secret as DPAPI-sealed, so plain entries can still be told apart from them.</summary>
    public const string WrapMagic = "PVW2";
    /// <summary>
    /// ASCII gives one byte per character, which is why WrapMagic.Length is also used as a byte
    /// count below.
    /// </summary>
    private static readonly byte[] WrapMagicBytes = Encoding.ASCII.GetBytes(WrapMagic);

    private const uint CRED_TYPE_GENERIC = 1;
    private const uint CRED_PERSIST_SESSION = 1;
    private const uint CRED_PERSIST_LOCAL_MACHINE = 2;
    /// <summary>
    /// Only this error means "no such entry"; ThrowUnlessNotFound turns every other error into a
    /// Win32Exception.
    /// </summary>
    private const int ERROR_NOT_FOUND = 1168;

    private readonly string _prefix;
    private readonly byte[]? _wrapKey;

    public WindowsCredentialStore(string prefix = DefaultPrefix, byte[]? wrapKey = null)
    {
        // Targets are "prefix:key", so an empty prefix would put entries outside the namespace.
        if (string.IsNullOrWhiteSpace(prefix)) throw new ArgumentException("prefix must be non-empty", nameof(prefix));
        _prefix = prefix;
        _wrapKey = wrapKey;
    }

    public void Save(string key, string userName, string secret, bool oneShot = false)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("key required", nameof(key));
        ArgumentNullException.ThrowIfNull(userName);
        ArgumentNullException.ThrowIfNull(secret);
        // Pack ends the user name at the first UTF-16 NUL, so a NUL inside it would split it
        // wrongly on read. The secret may contain NULs.
        if (userName.Contains('\0')) throw new ArgumentException("user name can't contain a NUL", nameof(userName));

        string target = FormatTarget(key);
        byte[] plain = Pack(userName, secret);
        // Without a wrap key the stored form IS the plain pack (same size, same bytes); with one, it's
        // DPAPI-sealed and the magic lands ahead of the DPAPI envelope.
        byte[] wrapped = plain;
        nint blob = nint.Zero;
        try
        {
            if (_wrapKey is not null)
            {
                // The target is folded into the entropy, so a sealed blob copied under another key
                // fails to unseal.
                byte[] entropy = WrapEntropy(_wrapKey, target);
                byte[]? cipher;
                try { cipher = Dpapi.Protect(plain, entropy); }
                finally { CryptographicOperations.ZeroMemory(entropy); }
                if (cipher is null) throw new InvalidOperationException($"Could not wrap the credential for '{target}'.");

                // Stored layout is the 4 magic bytes followed directly by the DPAPI output.
                byte[] sealedBlob = new byte[WrapMagic.Length + cipher.Length];
                WrapMagicBytes.CopyTo(sealedBlob, 0);
                Buffer.BlockCopy(cipher, 0, sealedBlob, WrapMagic.Length, cipher.Length);
                wrapped = sealedBlob;
            }

            blob = Marshal.AllocHGlobal(wrapped.Length);
            Marshal.Copy(wrapped, 0, blob, wrapped.Length);
            // The credential's own UserName field is left empty because the real user name travels
            // inside the blob. Session persistence is dropped at logoff.
            Write(target, "", blob, (uint)wrapped.Length, oneShot ? CRED_PERSIST_SESSION : CRED_PERSIST_LOCAL_MACHINE);
        }
        finally
        {
            // Zero the plaintext buffers once their last use is past.
            if (blob != nint.Zero)
            {
                // The unmanaged copy is wiped before being freed.
                for (int i = 0; i < wrapped.Length; i++) Marshal.WriteByte(blob, i, 0);
                Marshal.FreeHGlobal(blob);
            }
            CryptographicOperations.ZeroMemory(plain);
            // When there is no wrap key, wrapped and plain are the same array, so this zeroes it a
            // second time, which is harmless.
            CryptographicOperations.ZeroMemory(wrapped);
        }
    }

    public StoredCredential? Read(string key)
    {
        string target = FormatTarget(key);
        return WithEntry<StoredCredential?>(target, missing: null, cred =>
        {
            // An entry that exists but has an empty blob counts as unreadable, not as missing.
            if (cred.CredentialBlobSize == 0 || cred.CredentialBlob == nint.Zero) throw new CredentialUnreadableException(target);

            byte[] blob = new byte[cred.CredentialBlobSize];
            byte[]? plain = null;
            try
            {
                Marshal.Copy(cred.CredentialBlob, blob, 0, blob.Length);
                if (_wrapKey is null)
                {
                    // Without a wrap key entries are plain; a sealed one can't be read here and
                    // comes back as unreadable, not as an unpack of the sealed bytes.
                    return (StartsWithMagic(blob) ? null : Unpack(blob)) ?? throw new CredentialUnreadableException(target);
                }

                // A sealed entry: the magic, then the DPAPI envelope. Anything else is unreadable with a wrap key.
                if (blob.Length <= WrapMagic.Length || !StartsWithMagic(blob)) throw new CredentialUnreadableException(target);

                byte[] entropy = WrapEntropy(_wrapKey, target);
                try { plain = Dpapi.Unprotect(blob[WrapMagic.Length..], entropy); }
                finally { CryptographicOperations.ZeroMemory(entropy); }
                if (plain is null) throw new CredentialUnreadableException(target);

                return Unpack(plain) ?? throw new CredentialUnreadableException(target);
            }
            finally
            {
                // Zero the plaintext buffers on every exit path, including CredentialUnreadableException.
                CryptographicOperations.ZeroMemory(blob);
                if (plain is not null) CryptographicOperations.ZeroMemory(plain);
            }
        });
    }

    public bool Delete(string key)
    {
        string target = FormatTarget(key);
        // True means removed and false means no entry existed. Any other failure throws.
        if (Advapi32.CredDeleteW(target, CRED_TYPE_GENERIC, 0)) return true;

        int err = Marshal.GetLastWin32Error();
        ThrowUnlessNotFound(err, $"CredDeleteW failed for '{target}'");
        return false;
    }

    public string? ReadUserName(string key) => Read(key)?.UserName;

    /// <summary>True when the stored secret is DPAPI-sealed rather than plain.</summary>
    public bool HasWrappedSecret(string key) => WithEntry(FormatTarget(key), missing: false, cred =>
    {
        // Uses the same length rule as Read, so an entry holding only the magic counts as not
        // sealed.
        if (cred.CredentialBlob == nint.Zero || cred.CredentialBlobSize <= WrapMagic.Length) return false;
        byte[] magic = new byte[WrapMagic.Length];
        try { Marshal.Copy(cred.CredentialBlob, magic, 0, magic.Length); return StartsWithMagic(magic); }
        finally { CryptographicOperations.ZeroMemory(magic); }
    });

    /// <summary>Deletes every generic credential whose target starts with <paramref name="keyPrefix"/> under this prefix.</summary>
    public int DeleteByPrefix(string keyPrefix, TimeSpan? olderThan = null)
    {
        // The cutoff is fixed once. With olderThan = 30 days, only entries last written at least
        // 30 days before this call are deleted.
        DateTime? cutoffUtc = olderThan is { } age ? DateTime.UtcNow - age : null;
        if (string.IsNullOrWhiteSpace(keyPrefix)) throw new ArgumentException("prefix required", nameof(keyPrefix));

        // The trailing * makes CredEnumerateW match every target starting with "prefix:keyPrefix".
        // When nothing matches it returns 0 instead of throwing.
        if (!Advapi32.CredEnumerateW(FormatTarget(keyPrefix) + "*", 0, out uint count, out nint listPtr))
        {
            ThrowUnlessNotFound(Marshal.GetLastWin32Error(), "CredEnumerateW failed");
            return 0;
        }

        var targets = new List<string>();
        try
        {
            for (int i = 0; i < count; i++)
            {
                // The list is an array of pointers, each pointing to a CREDENTIAL.
                nint entryPtr = Marshal.ReadIntPtr(listPtr, i * nint.Size);
                CREDENTIAL cred = Marshal.PtrToStructure<CREDENTIAL>(entryPtr);
                if (cred.Type != CRED_TYPE_GENERIC || string.IsNullOrEmpty(cred.TargetName)) continue;

                if (cutoffUtc is { } cutoff)
                {
                    // FILETIME is split into two 32-bit halves. Casting through uint stops a set
                    // top bit in the low half from sign-extending over the high half.
                    long ticks = ((long)(uint)cred.LastWritten.dwHighDateTime << 32) | (uint)cred.LastWritten.dwLowDateTime;
                    if (DateTime.FromFileTimeUtc(ticks) > cutoff) continue;
                }

                // Names are copied out before CredFree releases the whole list.
                targets.Add(cred.TargetName!);
            }
        }
        finally
        {
            Advapi32.CredFree(listPtr);
        }

        int deleted = 0;
        foreach (string target in targets)
        {
            // A failed delete is skipped rather than thrown, and only successes are counted.
            if (Advapi32.CredDeleteW(target, CRED_TYPE_GENERIC, 0)) deleted++;
        }
        return deleted;
    }

    public bool Exists(string key) => WithEntry(FormatTarget(key), missing: false, _ => true);

    internal bool CopyEntryForTest(string fromKey, string toKey) => WithEntry(FormatTarget(fromKey), missing: false, src =>
    {
        // The raw blob is copied as is, with no repacking, so a sealed entry stays sealed to its
        // original target's entropy.
        Write(FormatTarget(toKey), src.UserName, src.CredentialBlob, src.CredentialBlobSize, CRED_PERSIST_SESSION);
        return true;
    });

    internal void WriteRawForTest(string key, string userName, byte[] blob)
    {
        nint ptr = Marshal.AllocHGlobal(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, ptr, blob.Length);
            Write(FormatTarget(key), userName, ptr, (uint)blob.Length, CRED_PERSIST_SESSION);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    internal string? UserNameFieldForTest(string key) => WithEntry(FormatTarget(key), missing: null, c => c.UserName ?? string.Empty);

    private string FormatTarget(string key) => _prefix + ":" + key;

    // ---- native plumbing ----

    private static T WithEntry<T>(string target, T missing, Func<CREDENTIAL, T> use)
    {
        // Only ERROR_NOT_FOUND gives back the missing value; any other read failure throws.
        if (!Advapi32.CredReadW(target, CRED_TYPE_GENERIC, 0, out nint ptr))
        {
            ThrowUnlessNotFound(Marshal.GetLastWin32Error(), $"CredReadW failed for '{target}'");
            return missing;
        }

        try
        {
            // The CREDENTIAL's pointers are released by CredFree right after, so use must copy out
            // anything it keeps.
            return use(Marshal.PtrToStructure<CREDENTIAL>(ptr));
        }
        finally
        {
            Advapi32.CredFree(ptr);
        }
    }

    private static void ThrowUnlessNotFound(int err, string message)
    {
        if (err != ERROR_NOT_FOUND) throw new Win32Exception(err, message);
    }

    private static void Write(string target, string? userName, nint blob, uint blobSize, uint persist)
    {
        CREDENTIAL cred = new()
        {
            Type = CRED_TYPE_GENERIC,
            TargetName = target,
            UserName = userName,
            CredentialBlobSize = blobSize,
            CredentialBlob = blob,
            Persist = persist,
            Comment = "Provenance stored credential",
        };

        if (!Advapi32.CredWriteW(ref cred, 0))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"CredWriteW failed for '{target}'");
        }
    }

    /// <summary>DPAPI entropy — the wrap key with the target folded in, so sealed secrets can't be swapped between targets.</summary>
    private static byte[] WrapEntropy(byte[] wrapKey, string target)
    {
        // Layout is wrap key bytes, then the UTF-16 target. Example: a 32-byte key with
        // "Provenance:POL:a" (16 chars) gives 32 + 32 = 64 bytes.
        byte[] entropy = new byte[wrapKey.Length + Encoding.Unicode.GetByteCount(target)];
        Buffer.BlockCopy(wrapKey, 0, entropy, 0, wrapKey.Length);
        Encoding.Unicode.GetBytes(target, 0, target.Length, entropy, wrapKey.Length);
        return entropy;
    }

    private static bool StartsWithMagic(ReadOnlySpan<byte> blob) => blob.StartsWith(WrapMagicBytes);

    // ---- blob layout: UTF-16 username, UNICODE_NULL, UTF-16 secret ----

    private static byte[] Pack(string userName, string secret)
    {
        // The +2 bytes are the UTF-16 NUL separator, already zero in the new array. Example: user
        // "ab" and secret "xy" give 4 + 2 + 4 = 10 bytes.
        int userBytes = Encoding.Unicode.GetByteCount(userName) + 2;
        byte[] blob = new byte[userBytes + Encoding.Unicode.GetByteCount(secret)];
        Encoding.Unicode.GetBytes(userName, 0, userName.Length, blob, 0);
        Encoding.Unicode.GetBytes(secret, 0, secret.Length, blob, userBytes);
        return blob;
    }

    private static StoredCredential? Unpack(ReadOnlySpan<byte> plain)
    {
        // UTF-16 data always has an even byte length, so an odd length can't be a pack.
        if (plain.Length % 2 != 0) return null;

        // Only whole characters are checked, so a zero high byte followed by a zero low byte of
        // the next character is not taken as the separator.
        for (int i = 0; i + 1 < plain.Length; i += 2)
        {
            if (plain[i] != 0 || plain[i + 1] != 0) continue;

            return new StoredCredential(
                Encoding.Unicode.GetString(plain[..i]),
                Encoding.Unicode.GetString(plain[(i + 2)..]));
        }

        // With no separator the data is not a pack, and callers turn this null into
        // CredentialUnreadableException.
        return null;
    }
}

/// <summary>A username + secret read back out of <see cref="WindowsCredentialStore"/>.</summary>
public readonly record struct StoredCredential(string UserName, string Secret)
{
    /// <summary>
    /// Masked so logging a read-back credential never prints it.
    /// </summary>
    public override string ToString() => "StoredCredential { UserName = ***, Secret = *** }";
}

/// <summary>A credential record exists but can't be read back — e.g. it was sealed differently or is damaged.</summary>
public sealed class CredentialUnreadableException(string target)
    : Exception($"Stored credential '{target}' cannot be read with the wrap key.");
