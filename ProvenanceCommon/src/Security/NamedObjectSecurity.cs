using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Provenance.Common.Win32;

namespace Provenance.Common.Security;

/// <summary>A security descriptor for a named kernel object, built from SDDL and freed on dispose.</summary>
public sealed class NamedObjectSecurity : IDisposable
{
    /// <summary>
    /// Allocated by the SDDL conversion and released with LocalFree in Dispose. Attributes carries
    /// the same pointer, so it must not be passed to a CreateX call after Dispose.
    /// </summary>
    private IntPtr _descriptor;

    /// <summary>The SECURITY_ATTRIBUTES that carry the descriptor to a CreateX call.</summary>
    internal SecurityAttributes Attributes { get; }

    private NamedObjectSecurity(string sddl, Func<int, Exception> failed)
    {
        // The last error is read straight after the conversion, before anything else can overwrite
        // it. The caller's factory picks the exception type.
        if (!Advapi32.ConvertStringSecurityDescriptorToSecurityDescriptorW(sddl,
                Win32.Constants.SDDL_REVISION_1, out _descriptor, IntPtr.Zero))
            throw failed(Marshal.GetLastPInvokeError());
        // Length must equal the struct's size for CreateX calls to accept the attributes.
        Attributes = new SecurityAttributes
        {
            Length = Marshal.SizeOf<SecurityAttributes>(),
            Descriptor = _descriptor
        };
    }

    /// <summary>The close request event: this user may signal it and wait on it, SYSTEM and
    /// Administrators get full control, and a medium integrity label refuses write-up.</summary>
    public static string CloseRequestSddl(string userSid) =>
        $"D:(A;;0x{Win32.Constants.EVENT_MODIFY_STATE | Win32.Constants.SYNCHRONIZE:X};;;{userSid})" +
        "(A;;GA;;;SY)(A;;GA;;;BA)S:(ML;;NW;;;ME)";

    public static NamedObjectSecurity ForCloseRequest()
    {
        using var me = WindowsIdentity.GetCurrent();
        // The identity is disposed once its SID string is taken, because the SDDL keeps only the
        // text.
        return new(CloseRequestSddl(me.User!.Value), error => new Win32Exception(error));
    }

    /// <summary>For the handover. Elevated: owned by Administrators, full control for SYSTEM
    /// and Administrators only, behind a high integrity label that refuses write, read and
    /// execute up. Not elevated: a protected DACL giving SYSTEM, Administrators and this user
    /// full control.</summary>
    public static string HandoverSddl(bool elevated, string userSid) => elevated
        ? "O:BAD:P(A;;GA;;;SY)(A;;GA;;;BA)S:(ML;;NWNRNX;;;HI)"
        : $"D:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;GA;;;{userSid})";

    public static NamedObjectSecurity ForHandover()
    {
        using var me = WindowsIdentity.GetCurrent();
        // Membership of Administrators in the current token decides which of the two descriptors
        // is used.
        bool admin = new WindowsPrincipal(me).IsInRole(WindowsBuiltInRole.Administrator);
        return new(HandoverSddl(admin, me.User!.Value),
            error => new InvalidOperationException($"Windower's handover security couldn't be made (error {error})."));
    }

    /// <summary>Creates the named event with this descriptor; <paramref name="error"/> is the
    /// last error right after the call.</summary>
    public SafeWaitHandle CreateEvent(string name, bool manualReset, out int error)
    {
        var attributes = Attributes;
        var handle = Kernel32.CreateEventW(attributes, manualReset, false, name);
        // When an event with this name already exists, CreateEventW returns it with
        // ERROR_ALREADY_EXISTS and ignores these attributes, so callers must check this value.
        error = Marshal.GetLastPInvokeError();
        return handle;
    }

    public void Dispose()
    {
        // Zeroing the pointer makes a second Dispose do nothing.
        if (_descriptor != IntPtr.Zero) Kernel32.LocalFree(_descriptor);
        _descriptor = IntPtr.Zero;
    }
}
