using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;
using Provenance.Common.Win32;
using Serilog;

namespace Provenance.Common.Otp;

/// <summary>
/// Whether a tool provably comes from its vendor. Both vendors code-sign
/// their Windows builds, so the check is the one Windows makes: the
/// Authenticode signature must verify, the leaf's subject must name the
/// vendor, and the chain must build to the vendor's own pinned root through
/// the intermediate it is known to use.
/// </summary>
/// <remarks>
/// The leaf is not pinned. The fields that say who signed are read off the
/// certificate, and the intermediate is matched by name rather than by hash,
/// so a routine reissue under the same name keeps working. A chain that
/// comes back revoked is reported as such rather than folded into
/// "could not verify".
/// </remarks>
internal static class ToolSignature
{
    // The per-publisher Enhanced Key Usage on 1Password's signing leaf.
    private const string OnePasswordEku = "1.3.6.1.4.1.311.97.661420558.769123285.207353056.500447802";

    // Bitwarden's registration number as its leaf carries it
    // (serialNumber, 2.5.4.5). Asserting it too keeps a different
    // certificate issued under the same name from being accepted.
    private const string BitwardenCompanyNumber = "7654941";

    /// <summary>id-kp-codeSigning</summary>
    private const string CodeSigningEku = "1.3.6.1.5.5.7.3.3";

    /// <summary>id-kp-timeStamping</summary>
    private const string TimeStampingEku = "1.3.6.1.5.5.7.3.8";

    // Microsoft Identity Verification Root Certificate Authority 2020 - the
    // root 1Password's Windows builds chain to.
    private const string MicrosoftIdentityRoot2020 = "MIIFzDCCA7SgAwIBAgIQVJjS0dRbGZVIE3nIEcCHmTANBgkqhkiG9w0BAQwFADB3MQswCQYDVQQGEwJVUzEeMBwGA1UEChMVTWljcm9zb2Z0IENvcnBvcmF0aW9uMUgwRgYDVQQDEz9NaWNyb3NvZnQgSWRlbnRpdHkgVmVyaWZpY2F0aW9uIFJvb3QgQ2VydGlmaWNhdGUgQXV0aG9yaXR5IDIwMjAwHhcNMjAwNDE2MTgzNjE2WhcNNDUwNDE2MTg0NDQwWjB3MQswCQYDVQQGEwJVUzEeMBwGA1UEChMVTWljcm9zb2Z0IENvcnBvcmF0aW9uMUgwRgYDVQQDEz9NaWNyb3NvZnQgSWRlbnRpdHkgVmVyaWZpY2F0aW9uIFJvb3QgQ2VydGlmaWNhdGUgQXV0aG9yaXR5IDIwMjAwggIiMA0GCSqGSIb3DQEBAQUAA4ICDwAwggIKAoICAQCzkSoHgwZn/Z6d4MfAt6TmQgR/D6bbX/vVWtdFoPt3C/CA86ZtWk15U9ighoRXRSDHolT7x6K/isduNfOiFcQvTuNKhZZJDf++mdgU9rwnB+5Cmyv1C5IG5P1pE2WokXLymITrgz0O5NdxEkghyw3t9kdJt5v5yccXtoRP/7ismtdzZ0mF44a9N0DQJYbU3rXCbWJq1al4vC1vSfnlbBQU/RTH02UWN97LbrxeKY39YpsVLNYF5rmJMjOjYsfX1lJnCMQu9FYrnguHzOyntKaq6wXNGVelOgsEJxyRZ54tYi0vHr7awCDLBBnKM/uJvpjicqByNb554ZyDb+RtF2+Q8z0AhnU4jtDgSZq729P4MMrVV4hoTXLTv21/cdj9vQ2ukmRIt1tveSa1zZuVIYTR7w8yPXtXjPNFB0x84F4YDjV2i22eyzZ0qwX44HNdMlaUZ5clCsY1PZSX58FEi4D9wfj0dBnlMPYG+yFXPgYci2sVhidJe4KTylnodUfoPzj0x1N5oLa04lxR771fOMET5ngMlVouxUBZKMwPJMDsugl3I5k4prYc2se6ILbXN9h/N68I4ztx225zG32ZcrDkhjNZdLUWAHtQbcaGE9r9xDmCPSQAmmDaupTABVEsNKxQmROHu7MFgLJNMAJcuCaDXbRjc++uI5VPYCi+N9VbpQIDAQABo1QwUjAOBgNVHQ8BAf8EBAMCAYYwDwYDVR0TAQH/BAUwAwEB/zAdBgNVHQ4EFgQUyH7SaoUqG8oZmAQHJ89QEE9oqKIwEAYJKwYBBAGCNxUBBAMCAQAwDQYJKoZIhvcNAQEMBQADggIBAK9q3eYZ5y2UQxlOy+lQlWSlA5ECi+I2gDsVolLCFhm2alpddEMw9Jv/YHQJsSEekBZtxSSPXGaIY/RPzH3yEkxAEIsBn9qpyK7ylRvPnQXrST50oGhb5VYsZRyCflPaVtlGF3mSRcQQNghSKRfLL6byftRpJIoej7BzDcwcSquyqu2nkWMBZCKoMrh+MiizZ3MtkbTcMQEL90cKpvHXSu1WYMQsCKN7QLC8dCdSh9a+iN03ioluZ4gd9cldoP62qzqA1xqXPBc2IkEerE3Vg+Y8OL1PMOlUqdO2BMMydmG7sBjFKxizwIDVt5WwXlFNIvzsWKro2JS0pS7tkt7nGHwhV91VY/e/bc0f0qZ3KHDH4ls6WwjSW07IAJaz4YM2r4YKZVx09ursemp0oPBL7u+Uo6xQ8oft1zowg8n7fVe+5eP4QcrlZK6zo+xY7IWazO+56vNWGLlcc5qvxXcXg1nbNxoYclSlQdK2I3WjQ5rld3yWebdBjb/s3ICgn9F3dVhfNRPgJRpnC33OJfoHCuRhIdjUHOUHxjaZ9JbQxhX+Ts3Xroud2xb9BMaSvdSI5qmjqrv3ZDg7X8wM0DW+dBkDpsWqTKJhNoI+HfMrvJdd20t4Oy31O+9gI+j17AsjNpWvmGa/U9N7uGlKKpZmacSUxvRfbqyYeIiABlyisu2i";

    // DigiCert Trusted Root G4 - the root Bitwarden's Windows builds chain to.
    private const string DigiCertTrustedRootG4 = "MIIFkDCCA3igAwIBAgIQBZsbV56OITLiOQe9p3d1XDANBgkqhkiG9w0BAQwFADBiMQswCQYDVQQGEwJVUzEVMBMGA1UEChMMRGlnaUNlcnQgSW5jMRkwFwYDVQQLExB3d3cuZGlnaWNlcnQuY29tMSEwHwYDVQQDExhEaWdpQ2VydCBUcnVzdGVkIFJvb3QgRzQwHhcNMTMwODAxMTIwMDAwWhcNMzgwMTE1MTIwMDAwWjBiMQswCQYDVQQGEwJVUzEVMBMGA1UEChMMRGlnaUNlcnQgSW5jMRkwFwYDVQQLExB3d3cuZGlnaWNlcnQuY29tMSEwHwYDVQQDExhEaWdpQ2VydCBUcnVzdGVkIFJvb3QgRzQwggIiMA0GCSqGSIb3DQEBAQUAA4ICDwAwggIKAoICAQC/5pBzaN675F1KPDAiMGkz7MKnJS7JIT3yithZwuEppz1Yq3aaza57G4QNxDAf8xukOBbrVsaXbR2rsnnyyhHS5F/WBTxSD1Ifxp4VpX6+n6lXFllVcq9ok3DCsrp1mWpzMpTREEQQLt+C8weE5nQ7bXHiLQwb7iDVySAdYyktzuxeTsiT+CFhmzTrBcZe7FsavOvJz82sNEBfsXpm7nfISKhmV1efVFiODCu3T6cw2Vbuyntd463JT17lNecxy9qTXtyOj4DatpGYQJB5w3jHtrHEtWoYOAMQjdjUN6QuBX2I9YI+EJFwq1WCQTLX2wRzKm6RAXwhTNS8rhsDdV14Ztk6MUSaM0C/CNdaSaTC5qmgZ92kJ7yhTzm1EVgX9yRcRo9k98FpiHaYdj1ZXUJ2h4mXaXpI8OCiEhtmmnTK3kse5w5jrubU75KSOp493ADkRSWJtppEGSt+wJS00mFt6zPZxd9LBADMfRyVw4/3IbKyEbe7f/LVjHAsQWCqsWMYRJUadmJ+9oCw++hkpjPRiQfhvbfmQ6QYuKZ3AeEPlAwhHbJUKSWJbOUOUlFHdL4mrLZBdd56rF+NP8m800ERElvlEFDrMcXKchYiCd98THU/Y+whX8QgUWtvsauGi0/C1kVfnSD8oR7FwI+isX4KJpn15GkvmB0t9dmpsh3lGwIDAQABo0IwQDAPBgNVHRMBAf8EBTADAQH/MA4GA1UdDwEB/wQEAwIBhjAdBgNVHQ4EFgQU7NfjgtJxXWRM3y5nP+e6mK4cD08wDQYJKoZIhvcNAQEMBQADggIBALth2X2pbL4XxJEbw6GiAI3jZGgPVs93rnD5/ZpKmbnJeFwMDF/k5hQpVgs2SV1EY+CtnJYYZhsjDT156W1r1lT40jzBQ0CuHVD1UvyQO7uYmWlrx8GnqGikJ9yd+SeuMIW59mdNOj6PWTkiU0TryF0Dyu1Qen1iIQqAyHNm0aAFYF/opbSnr6j3bTWcfFqK1qI4mfN4i/RN0iAL3gTujJtHgXINwBQy7zBZLq7gcfJW5GqXb5JQbZaNaHqasjYUegbyJLkJEVDXCLG4iXqEI2FCKeWjzaIgQdfRnGTZ6iahixTXTBmyUEFxPT9NcCOGDErcgdLMMpSEDQgJlxxPwO5rIHQw0uA5NBCFIRUBCOhVMt5xSdkoF1BN5r5N0XWs0Mr7QbhDparTwwVETyw2m+L64kW4I1NsBm9nVX9GtUw/bihaeSbSpKhil9Ie4u1Ki7wb/UdKDd9nZn6yW0HQO+T0O/QEY+nvwlQAUaCKKsnOeMzV6ocEGLPOr0mIr/OSmbaz5mEP0oUA51Aa5BuVnRmhuZyxm7EAHu/QD09CbMkKvO5D+jpxpchNJqU1/YldvIViHTLSoCtU7ZpXwdv6EM8Zt4tKG48BtieVU+i2iW1bvGjUI+iLUaJW+fCmgKDWHrO8Dw9TdSmq6hN35N6MgSGtBxBHEa2HPQfRdbzP82Z+";

    /// <summary>
    /// The root is parsed once, on first use, and shared for the life of the process. What PinFor
    /// returns must therefore never be disposed.
    /// </summary>
    private static readonly Lazy<X509Certificate2> MicrosoftRoot = new(() => X509CertificateLoader.LoadCertificate(Convert.FromBase64String(
        MicrosoftIdentityRoot2020)));

    private static readonly Lazy<X509Certificate2> DigiCertRoot = new(() => X509CertificateLoader.LoadCertificate(Convert.FromBase64String(
        DigiCertTrustedRootG4)));

    // Microsoft's generic Authenticode verifier, WINTRUST_ACTION_GENERIC_VERIFY_V2.
    // Not in .NET, so it is spelled out: {00AAC56B-CD44-11d0-8CC2-00C04FC295EE}.
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    // The WinVerifyTrust outcomes that are a verdict on the file itself: its
    // bytes are not what was signed, it is not signed at all, its signer is
    // explicitly distrusted, or a certificate was revoked. Anything else
    // (an untrusted root, an unreachable revocation server) is this
    // machine's problem to report, never a verdict on the tool.
    private const uint TrustBadDigest = 0x80096010; // TRUST_E_BAD_DIGEST
    private const uint TrustNoSignature = 0x800B0100; // TRUST_E_NOSIGNATURE
    private const uint TrustSubjectFormUnknown = 0x800B0003; // TRUST_E_SUBJECT_FORM_UNKNOWN
    private const uint TrustExplicitDistrust = 0x800B0111; // TRUST_E_EXPLICIT_DISTRUST
    private const uint CertRevoked = 0x800B010C; // CERT_E_REVOKED

    /// <summary>
    /// Open a file for reading while nobody may write, delete or rename it,
    /// so the verdict stays about the bytes that are then used. A file that
    /// cannot be opened (missing, locked, access denied) is the same unknown
    /// as every other inability to read it, so it collapses to null here.
    /// </summary>
    internal static SafeFileHandle? Open(string path)
    {
        try
        {
            // FileShare.Read lets others read but denies them write, delete and rename while the
            // handle is open.
            return File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, FileOptions.None);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Every open failure collapses to null, which callers turn into CantCheck.
            return null;
        }
    }

    /// <summary>
    /// A missing or unopenable file gives CantCheck, never NotGenuine.
    /// </summary>
    internal static Verdict Check(string path, string tool, bool online)
    {
        // The handle stays open through the whole check, so the file cannot be written, deleted or
        // renamed until the verdict is returned.
        using var file = Open(path);
        return file is null ? Verdict.CantCheck : Check(file, path, tool, online);
    }

    /// <summary>
    /// Verify by file handle, not by path, so the verdict is about the bytes
    /// behind this handle and not whatever the path points at later.
    /// </summary>
    internal static Verdict Check(SafeFileHandle file, string path, string tool, bool online = false)
    {
        using var sig = WinVerify(file, path);
        try
        {
            if (sig.Result != 0)
            {
                Log.Information("WinVerifyTrust said 0x{Result:X8} for {File}",
                    sig.Result, Path.GetFileName(path));
                // Result is an int, so an HRESULT reads as a negative number; TRUST_E_NOSIGNATURE,
                // for example, is -2146762496. The cast to uint is what lets it equal the
                // 0x800B0100 constants.
                return (uint)sig.Result is TrustBadDigest or TrustSubjectFormUnknown
                    or TrustNoSignature or CertRevoked or TrustExplicitDistrust
                    ? Verdict.NotGenuine
                    : Verdict.CantCheck;
            }
            // With no certificates there is no leaf to compare with the vendor, so this is unknown
            // rather than a verdict against the tool.
            if (sig.Chain.Count == 0) return Verdict.CantCheck;
            // Chain[0] is the signer's leaf. A wrong name here is a verdict on the tool, not on
            // this machine.
            if (!SignerMatches(sig.Chain[0], tool)) return Verdict.NotGenuine;
            // A revoked chain becomes NotGenuine. NotPinned becomes CantCheck, like any other
            // chain that could not be confirmed.
            return Pinned(sig, tool, online) switch
            {
                PinResult.Pinned => Verdict.Genuine,
                PinResult.Revoked => Verdict.NotGenuine,
                _ => Verdict.CantCheck,
            };
        }
        catch (CryptographicException e)
        {
            // A CryptographicException from parsing or chain building is treated as unknown, never
            // as NotGenuine. The using above still disposes the copied certificates.
            Log.Warning(e, "Checking the signature of {File} failed", Path.GetFileName(path));
            return Verdict.CantCheck;
        }
    }

    /// <summary>
    /// Who a signature belongs to, as the certificate says. `tool` picks the
    /// vendor's asserted identity; every occurrence of each field must match.
    /// </summary>
    internal static bool SignerMatches(X509Certificate2 signer, string tool)
    {
        var parts = SubjectParts(signer);
        if (parts is null) return false;

        return tool switch
        {
            // op.exe's certificate reads CN=Agilebits, O=Agilebits, and carries
            // the publisher-specific signing EKU.
            "op" => Only(parts, "2.5.4.3", "Agilebits")
                    && Only(parts, "2.5.4.10", "Agilebits")
                    && HasEku(signer, OnePasswordEku),
            // bw.exe's reads CN/O "Bitwarden Inc." with the company's
            // registration number as serialNumber.
            "bw" => Only(parts, "2.5.4.3", "Bitwarden Inc.")
                    && Only(parts, "2.5.4.10", "Bitwarden Inc.")
                    && Only(parts, "2.5.4.5", BitwardenCompanyNumber),
            _ => false,
        };
    }

    /// <summary>
    /// Every value each RDN type appears with.
    /// </summary>
    private static Dictionary<string, List<string>>? SubjectParts(X509Certificate2 cert)
    {
        var d = new Dictionary<string, List<string>>();
        foreach (var rdn in cert.SubjectName.EnumerateRelativeDistinguishedNames())
        {
            // A multi-valued RDN makes the whole subject unusable, so SignerMatches returns false.
            if (rdn.HasMultipleElements) return null; // ambiguous
            var type = rdn.GetSingleElementType().Value ?? "";
            // Repeated types are grouped, so a second CN or O with a different value makes Only
            // fail, not pass.
            if (!d.TryGetValue(type, out var list)) d[type] = list = [];
            list.Add(rdn.GetSingleElementValue() ?? "");
        }
        return d;
    }

    /// <summary>
    /// Present, and every occurrence has this one value.
    /// </summary>
    private static bool Only(Dictionary<string, List<string>> parts,
        string oid, string value) =>
        parts.TryGetValue(oid, out var vs)
        && vs.All(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The EKU is matched by its exact OID string, in any EKU extension on the certificate.
    /// </summary>
    private static bool HasEku(X509Certificate2 cert, string eku) =>
        cert.Extensions.OfType<X509EnhancedKeyUsageExtension>()
            .Any(e => e.EnhancedKeyUsages.Cast<Oid>().Any(u => u.Value == eku));

    /// <summary>The pinned root and the named intermediate for a tool's vendor.</summary>
    internal static (X509Certificate2, string) PinFor(string tool) =>
        tool == "op"
            ? (MicrosoftRoot.Value, "Microsoft ID Verified Code Signing PCA 2021")
            : (DigiCertRoot.Value, "DigiCert Trusted G4 Code Signing RSA4096 SHA384 2021 CA1");

    /// <summary>
    /// The full verification, for callers that need more than the verdict.
    /// Caller owns the result and must <see cref="Signature.Dispose"/> it.
    /// </summary>
    internal static Signature? VerifiedSignature(string path)
    {
        // The handle is closed as soon as verification returns. The caller holds only the copied
        // certificates, so nothing stops the file changing afterwards.
        using var file = Open(path);
        return file is null ? null : WinVerify(file, path);
    }

    /// <summary>
    /// Authenticode verification of the file behind the handle, with the
    /// signer's certificates and, when the signature is timestamped, the
    /// timestamp and the timestamper's certificates copied out of wintrust's
    /// state before it is closed.
    /// </summary>
    private static Signature WinVerify(SafeFileHandle file, string path)
    {
        var chain = new X509Certificate2Collection();
        var stampChain = new X509Certificate2Collection();
        DateTime? stampedAt = null;
        var read = false;
        // The raw handle is handed to wintrust below, so a reference is taken first; that keeps
        // the handle from being closed and its value reused while WinVerifyTrust reads through it.
        // It is released in the outer finally only if the add actually succeeded.
        file.DangerousAddRef(ref read);
        var wfi = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = path,
            hFile = file.DangerousGetHandle(),
        };
        // The unmanaged copy owns a marshalled copy of the path string. DestroyStructure frees
        // that string before FreeHGlobal frees the block, and both run even if WinVerifyTrust
        // throws.
        var wfiPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            // fDeleteOld is false because the memory was just allocated and holds no earlier
            // structure to free.
            Marshal.StructureToPtr(wfi, wfiPtr, fDeleteOld: false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = Wintrust.WTD_UI_NONE,
                fdwRevocationChecks = Wintrust.WTD_REVOKE_NONE,
                dwUnionChoice = Wintrust.WTD_CHOICE_FILE,
                pFile = wfiPtr,
                dwStateAction = Wintrust.WTD_STATEACTION_VERIFY,
                // Revocation is asked by the chain build in Pinned instead.
                dwProvFlags = Wintrust.WTD_REVOCATION_CHECK_NONE,
            };
            var v2 = GenericVerifyV2;
            // A window handle of -1 tells WinVerifyTrust there is no interactive user, matching
            // WTD_UI_NONE.
            var rc = Wintrust.WinVerifyTrust(new IntPtr(-1), ref v2, ref data);
            try
            {
                var prov = Wintrust.WTHelperProvDataFromStateData(data.hWVTStateData);
                var signer0 = prov == IntPtr.Zero ? IntPtr.Zero
                    : Wintrust.WTHelperGetProvSignerFromChain(prov, 0, false, 0);
                ReadChain(signer0, chain);

                // The RFC 3161 countersigner, when the signature carries one.
                var stamper = signer0 == IntPtr.Zero ? IntPtr.Zero
                    : Wintrust.WTHelperGetProvSignerFromChain(prov, 0, true, 0);
                // CRYPT_PROVIDER_SGNR.dwError, after cbStruct, sftVerifyAsOf,
                // csCertChain, pasCertChain, dwSignerType and psSigner.
                var errorOffset = (16 + IntPtr.Size + 4 + IntPtr.Size - 1) / IntPtr.Size * IntPtr.Size
                                  + IntPtr.Size;
                // dwError is at 40 on a 64-bit process ((16+8+4+7)/8*8 = 32, plus psSigner's 8)
                // and at 28 on a 32-bit one ((16+4+4+3)/4*4 = 24, plus 4). A nonzero value leaves
                // StampedAt null and StampChain empty, so the chain is judged at the current time.
                if (stamper != IntPtr.Zero
                    && Marshal.ReadInt32(stamper, errorOffset) == 0)
                {
                    // sftVerifyAsOf, at offset 4: the countersigner's time.
                    stampedAt = DateTime.FromFileTimeUtc(
                        Marshal.ReadInt64(stamper, 4));
                    ReadChain(stamper, stampChain); // the stamper's, alone
                }

                // rc is returned even when it is a failure, because Check maps it to a verdict.
                // The certificates are copies, so they outlive the close below.
                return new Signature(rc, chain, stampedAt, stampChain);
            }
            finally
            {
                // Always close the trust state - after the certificates have
                // been copied out: wintrust frees it during this call.
                data.dwStateAction = Wintrust.WTD_STATEACTION_CLOSE;
                Wintrust.WinVerifyTrust(new IntPtr(-1), ref v2, ref data);
            }
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(wfiPtr);
            Marshal.FreeHGlobal(wfiPtr);
            if (read) file.DangerousRelease();
        }
    }

    private static void ReadChain(IntPtr sgnr, X509Certificate2Collection into)
    {
        // CRYPT_PROVIDER_SGNR.csCertChain, at offset 12.
        var certCount = sgnr == IntPtr.Zero ? 0
            : Math.Min(Marshal.ReadInt32(sgnr, 12), 16);
        // At most 16 certificates are copied, whatever count the native struct reports.
        for (uint i = 0; i < certCount; i++)
        {
            var certStruct = Wintrust.WTHelperGetProvCertFromChain(sgnr, i);
            var der = certStruct == IntPtr.Zero
                ? IntPtr.Zero
                : Marshal.ReadIntPtr(certStruct, IntPtr.Size); // pCert
            // A missing pCert ends the copy, so the collection holds only the certificates before
            // the gap, in order from the leaf.
            if (der == IntPtr.Zero) break;
            // The constructor duplicates the certificate context, which is
            // why the pointer can be wintrust's, freed with the state.
            into.Add(new X509Certificate2(der));
        }
    }

    /// <summary>What wintrust said, and the certificates it found.</summary>
    internal sealed record Signature(
        int Result,
        X509Certificate2Collection Chain,
        DateTime? StampedAt,
        X509Certificate2Collection StampChain
    ) : IDisposable
    {
        /// <summary>
        /// Release the copied certificates of both chains.
        /// </summary>
        public void Dispose()
        {
            foreach (var c in Chain) c.Dispose();
            foreach (var c in StampChain) c.Dispose();
        }
    }

    /// <summary>One element of a built chain.</summary>
    /// <param name="Revoked">
    /// The certificate has been revoked - said as such, not folded into
    /// "could not verify".
    /// </param>
    private sealed record Link(string Name, bool Revoked);

    /// <summary>How a signature's chain relates to its vendor's pin.</summary>
    internal enum PinResult { Pinned, NotPinned, Revoked }

    /// <summary>
    /// The signature's chain, built to the vendor's pinned root through its
    /// named intermediate - at the timestamp's instant when the signature is
    /// timestamped and the timestamper's chain builds too.
    /// </summary>
    internal static PinResult Pinned(Signature sig, string tool, bool online)
    {
        // Any tool but "op" gets the DigiCert pin. Check calls this only after SignerMatches
        // accepted "op" or "bw", and after confirming that Chain is not empty.
        var (root, ca) = PinFor(tool);
        return Pinned(sig.Chain[0], sig.Chain, root, ca, online,
                      sig.StampedAt, sig.StampChain);
    }

    /// <param name="signer">The signing leaf.</param>
    /// <param name="extra">Untrusted certificates to build from - never a trust anchor.</param>
    internal static PinResult Pinned(X509Certificate2 signer, X509Certificate2Collection extra,
                                     X509Certificate2 root, string ca, bool online,
                                     DateTime? stampedAt = null,
                                     X509Certificate2Collection? stampChain = null)
    {
        // The chain is evaluated at the timestamp's own time when the
        // signature is RFC 3161-stamped and the stamper's chain builds to
        // the same root; otherwise at the current time.
        var at = stampedAt is { } t && stampChain is { Count: > 0 }
                 && Build(stampChain[0], stampChain, root, TimeStampingEku, t, online).Ok
            ? t : DateTime.UtcNow;
        var (ok, links) = Build(signer, extra, root, CodeSigningEku, at, online);
        // Revoked wins: a revoked certificate must be named, no matter
        // what surrounds it in the chain.
        if (links.Any(l => l.Revoked)) return PinResult.Revoked;
        // Revoked is checked first, because a revoked chain also fails to build and would
        // otherwise read as NotPinned.
        if (!ok) return PinResult.NotPinned;
        // The named intermediate must sit somewhere between the leaf and the root.
        for (var i = 1; i < links.Count - 1; i++)
            if (links[i].Name == ca) return PinResult.Pinned;
        // Also reached when the intermediate's name matches only the leaf or the root, which the
        // loop never examines.
        return PinResult.NotPinned;
    }

    private static (bool Ok, List<Link> Links) Build(X509Certificate2 leaf,
        X509Certificate2Collection extra, X509Certificate2 root, string eku,
        DateTime at, bool online)
    {
        using var chain = new X509Chain();
        var p = chain.ChainPolicy;
        // Only the pinned root is trusted; the machine's root stores play no part.
        p.TrustMode = X509ChainTrustMode.CustomRootTrust;
        p.CustomTrustStore.Add(root);
        p.ExtraStore.AddRange(extra);
        // No AIA fetch: the certificates wintrust found are already in extra.
        p.DisableCertificateDownloads = true;
        // Every certificate in the chain must allow this EKU, or the build fails.
        p.ApplicationPolicy.Add(new Oid(eku));
        // VerificationTime is local time by contract; at is UTC.
        p.VerificationTime = at.ToLocalTime();
        // Set explicitly so the chain is judged at the given instant rather than at build time.
        p.VerificationTimeIgnored = false;
        // Offline, revocation is never checked, so Pinned can only return Revoked when online is
        // true.
        p.RevocationMode = online ? X509RevocationMode.Online : X509RevocationMode.NoCheck;
        // The root is the pinned one and is not revocation-checked; only the intermediates and the
        // leaf are.
        p.RevocationFlag = X509RevocationFlag.ExcludeRoot;
        // A revocation status that cannot be determined, such as an unreachable server, does not
        // fail the build. Only a definite revocation surfaces, as Revoked on its element.
        p.VerificationFlags = X509VerificationFlags.IgnoreEndRevocationUnknown
                              | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown;

        // The elements are read whether the chain built or not: on the
        // revoked case they are the only place the reason exists.
        var ok = chain.Build(leaf);
        var els = chain.ChainElements;
        var links = els.Select(e => new Link(
            e.Certificate.GetNameInfo(X509NameType.SimpleName, false),
            e.ChainElementStatus.Any(s =>
                s.Status.HasFlag(X509ChainStatusFlags.Revoked)))).ToList();
        // Leaf, at least one intermediate, and the chain must end in exactly
        // the pinned root.
        var ownerPinned = els.Count >= 3
            && els[els.Count - 1].Certificate.RawData.AsSpan()
                .SequenceEqual(root.RawData);
        // Both the build and the pin are required; the links come back either way so revocation
        // can be reported.
        return (ok && ownerPinned, links);
    }
}
