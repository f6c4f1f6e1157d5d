using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

// DPAPI-NG (ncrypt.dll): secrets that only the named principals can unprotect.
internal static class DpapiNgNative
{
    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptCreateProtectionDescriptor(string descriptorString, int flags, out IntPtr descriptor);

    [DllImport("ncrypt.dll")]
    private static extern int NCryptCloseProtectionDescriptor(IntPtr descriptor);

    [DllImport("ncrypt.dll")]
    private static extern int NCryptProtectSecret(IntPtr descriptor, int flags, byte[] data, int dataLength, IntPtr memPara, IntPtr hWnd, out IntPtr protectedBlob, out int protectedBlobLength);

    [DllImport("ncrypt.dll")]
    private static extern int NCryptUnprotectSecret(IntPtr descriptor, int flags, byte[] protectedBlob, int protectedBlobLength, IntPtr memPara, IntPtr hWnd, out IntPtr data, out int dataLength);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr mem);

    private const int NCRYPT_SILENT_FLAG = 0x40;

    private static byte[] TakeBlob(int status, IntPtr blob, int length)
    {
        if (status != 0) throw new System.ComponentModel.Win32Exception(status);
        try
        {
            byte[] result = new byte[length];
            Marshal.Copy(blob, result, 0, length);
            return result;
        }
        finally { LocalFree(blob); }
    }

    public static byte[] Protect(string descriptorString, byte[] data)
    {
        int status = NCryptCreateProtectionDescriptor(descriptorString, 0, out IntPtr descriptor);
        if (status != 0) throw new System.ComponentModel.Win32Exception(status);
        try
        {
            status = NCryptProtectSecret(descriptor, NCRYPT_SILENT_FLAG, data, data.Length, IntPtr.Zero, IntPtr.Zero, out IntPtr blob, out int length);
            return TakeBlob(status, blob, length);
        }
        finally { NCryptCloseProtectionDescriptor(descriptor); }
    }

    public static byte[] Unprotect(byte[] data)
    {
        int status = NCryptUnprotectSecret(IntPtr.Zero, NCRYPT_SILENT_FLAG, data, data.Length, IntPtr.Zero, IntPtr.Zero, out IntPtr blob, out int length);
        return TakeBlob(status, blob, length);
    }
}

internal static class DpapiNgDomain
{
    // The user and every computer of the user's domain (Domain Computers, RID 515) may unprotect.
    public static byte[] ProtectForUserAndDomainComputers(string logonName, byte[] data)
    {
        var userSid = (SecurityIdentifier)new NTAccount(logonName).Translate(typeof(SecurityIdentifier));
        var domainComputers = new SecurityIdentifier(userSid.AccountDomainSid.Value + "-515");
        return DpapiNgNative.Protect("SID=" + userSid.Value + " OR SID=" + domainComputers.Value, data);
    }

    public static byte[] Unprotect(byte[] data) => DpapiNgNative.Unprotect(data);
}

internal static class DpapiNgLocalSystemOnly
{
    public static byte[] ProtectForLocalSystem(byte[] data) => DpapiNgNative.Protect("LOCAL=machine", data);

    public static byte[] UnprotectForLocalSystem(byte[] data) => DpapiNgNative.Unprotect(data);
}

// Runs an action as another user (LogonUser and impersonation).
internal static class ImpersonationHelper
{
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LogonUser(string user, string domain, string password, int logonType, int logonProvider, out IntPtr token);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    private const int LOGON32_LOGON_NEW_CREDENTIALS = 9, LOGON32_PROVIDER_WINNT50 = 3;

    public static T RunAsUser<T>(string userName, string domain, string password, Func<T> action)
    {
        if (!LogonUser(userName, domain, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out IntPtr token))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            using (var identity = new WindowsIdentity(token))
            using (identity.Impersonate())
                return action();
        }
        finally { CloseHandle(token); }
    }
}
