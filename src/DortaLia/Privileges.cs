using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DortaLia
{
	// Enables a privilege that the process token holds (Windows: AdjustTokenPrivileges).
	internal static class PrivilegeEnabler
	{
		private const uint TOKEN_ADJUST_PRIVILEGES = 0x20;
		private const uint TOKEN_QUERY = 0x8;
		private const uint SE_PRIVILEGE_ENABLED = 0x2;
		private const int ERROR_NOT_ALL_ASSIGNED = 1300;

		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		private struct TOKEN_PRIVILEGES
		{
			public uint PrivilegeCount;
			public long Luid;
			public uint Attributes;
		}

		[DllImport("kernel32.dll")]
		private static extern IntPtr GetCurrentProcess();

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr handle);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAll, ref TOKEN_PRIVILEGES newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

		// true when the privilege (e.g. "SeSecurityPrivilege") is now enabled; false when the token does not hold it
		public static bool EnablePrivilege(string privilegeName)
		{
			IntPtr token;
			if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
			{
				return false;
			}
			try
			{
				TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Attributes = SE_PRIVILEGE_ENABLED };
				if (!LookupPrivilegeValue(null, privilegeName, out tp.Luid))
				{
					return false;
				}
				return AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero) && Marshal.GetLastWin32Error() != ERROR_NOT_ALL_ASSIGNED;
			}
			finally
			{
				CloseHandle(token);
			}
		}
	}

	// Grants the current account the right to change the system time (Windows: LSA user rights, SeSystemtimePrivilege)
	// and enables it in this process, so that the time control panel it launches can set the clock.
	internal static class GrantTimePrivilege
	{
		private const string SE_SYSTEMTIME_NAME = "SeSystemtimePrivilege";
		private const int POLICY_CREATE_ACCOUNT = 0x10;
		private const int POLICY_LOOKUP_NAMES = 0x800;

		[StructLayout(LayoutKind.Sequential)]
		private struct LSA_UNICODE_STRING
		{
			public ushort Length;
			public ushort MaximumLength;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string Buffer;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct LSA_OBJECT_ATTRIBUTES
		{
			public int Length;
			public IntPtr RootDirectory;
			public IntPtr ObjectName;
			public int Attributes;
			public IntPtr SecurityDescriptor;
			public IntPtr SecurityQualityOfService;
		}

		[DllImport("advapi32.dll")]
		private static extern uint LsaOpenPolicy(IntPtr systemName, ref LSA_OBJECT_ATTRIBUTES objectAttributes, int desiredAccess, out IntPtr policyHandle);

		[DllImport("advapi32.dll")]
		private static extern uint LsaAddAccountRights(IntPtr policyHandle, byte[] accountSid, LSA_UNICODE_STRING[] userRights, int countOfRights);

		[DllImport("advapi32.dll")]
		private static extern uint LsaClose(IntPtr policyHandle);

		[DllImport("advapi32.dll")]
		private static extern int LsaNtStatusToWinError(uint status);

		public static bool GrantSystemSetTimePrivilege()
		{
			SecurityIdentifier sid = WindowsIdentity.GetCurrent().User;
			byte[] sidBytes = new byte[sid.BinaryLength];
			sid.GetBinaryForm(sidBytes, 0);
			LSA_OBJECT_ATTRIBUTES attributes = new LSA_OBJECT_ATTRIBUTES { Length = Marshal.SizeOf(typeof(LSA_OBJECT_ATTRIBUTES)) };
			IntPtr policy;
			uint status = LsaOpenPolicy(IntPtr.Zero, ref attributes, POLICY_CREATE_ACCOUNT | POLICY_LOOKUP_NAMES, out policy);
			if (status != 0)
			{
				throw new Win32Exception(LsaNtStatusToWinError(status));
			}
			try
			{
				LSA_UNICODE_STRING right = new LSA_UNICODE_STRING
				{
					Buffer = SE_SYSTEMTIME_NAME,
					Length = (ushort)(SE_SYSTEMTIME_NAME.Length * 2),
					MaximumLength = (ushort)((SE_SYSTEMTIME_NAME.Length + 1) * 2)
				};
				status = LsaAddAccountRights(policy, sidBytes, new[] { right }, 1);
				if (status != 0)
				{
					throw new Win32Exception(LsaNtStatusToWinError(status));
				}
			}
			finally
			{
				LsaClose(policy);
			}
			return PrivilegeEnabler.EnablePrivilege(SE_SYSTEMTIME_NAME);
		}
	}
}
