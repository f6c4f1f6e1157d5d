using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualBasic.CompilerServices;
using
System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DortaLia
{
	internal sealed class TrayInstallLocation
	{
		public const string TrayFileName = "mitetia_tray.exe";

		[DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern Microsoft.Win32.SafeHandles.SafeFileHandle TrayCreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern uint TrayGetFinalPathNameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, System.Text.StringBuilder lpszFilePath, uint cchFilePath, uint dwFlags);

		[DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
		private static extern bool TraySetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, int FileInformationClass, ref TrayFileDispositionInfo lpFileInformation, uint dwBufferSize);

		[StructLayout(LayoutKind.Sequential)]
		private struct TrayFileDispositionInfo
		{
			[MarshalAs(UnmanagedType.U1)]
			public bool DeleteFile;
		}

		private const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

		private TrayInstallLocation() { }

		public static string TrustedFolder()
		{
			string text = "";
			try
			{
				text = Environment.GetEnvironmentVariable("ProgramW6432");
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				text = "";
				ProjectData.ClearProjectError();
			}
			if (string.IsNullOrEmpty(text))
			{
				text = Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
			}

			string result;
			if (string.IsNullOrEmpty(text))
			{
				result = "";
			}
			else
			{
				result = Path.Combine(text, "MiteTia") + "\\";
			}
			return result;
		}

		public static string TrustedTrayPath()
		{
			string text = TrustedFolder();
			string result;
			if (Operators.CompareString(text, "", false) == 0)
			{
				result = "";
			}
			else
			{
				result = text + "mitetia_tray.exe";
			}
			return result;
		}

		public static bool IsTrustedTrayExecutable(string path)
		{
			bool result;
			try
			{
				if (string.IsNullOrWhiteSpace(path))
				{
					result = false;
				}
				else if (!Path.IsPathRooted(path))
				{
					result = false;
				}
				else
				{
					string text = Path.GetFullPath(path.Trim());
					if (!File.Exists(text))
					{
						result = false;
					}
					else if (!IsUnderProgramFiles(text))
					{
						result = false;
					}
					else if (!OnlyAdminsCanWrite(File.GetAccessControl(text)))
					{
						result = false;
					}
					else if (!OnlyAdminsCanWrite(System.IO.Directory.GetAccessControl(Path.GetDirectoryName(text))))
					{
						result = false;
					}
					else if (!IsTrustedOwner(File.GetAccessControl(text)))
					{
						result = false;
					}
					else if (!IsTrustedOwner(System.IO.Directory.GetAccessControl(Path.GetDirectoryName(text))))
					{
						result = false;
					}
					else
					{
						result = true;
					}
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				result = false;
				ProjectData.ClearProjectError();
			}
			return result;
		}

		public static string InstallFrom(string sourceExe)
		{
			string result;
			try
			{
				if (string.IsNullOrWhiteSpace(sourceExe))
				{
					result = "";
				}
				else
				{
					string text = Path.GetFullPath(sourceExe.Trim());
					if (!File.Exists(text))
					{
						result = "";
					}
					else
					{
						string text2 = TrustedFolder();
						if (Operators.CompareString(text2, "", false) == 0)
						{
							result = "";
						}
						else
						{
							string text3 = text2 + "mitetia_tray.exe";
							if (!string.Equals(text, text3, System.StringComparison.OrdinalIgnoreCase))
							{
								if (!Directory.Exists(text2))
								{
									Directory.CreateDirectory(text2);
								}

								bool flag = IsTrustedTrayExecutable(text3);

								ApplyAdminOnlyAcl(text2, true);

								bool flag2 = false;
								if (File.Exists(text3))
								{
									FileInfo fileInfo = new FileInfo(text);
									FileInfo fileInfo2 = new FileInfo(text3);
									flag2 = (fileInfo.Length == fileInfo2.Length && DateTime.Compare(fileInfo2.LastWriteTimeUtc, fileInfo.LastWriteTimeUtc) >= 0);
									if (flag2)
									{
										flag2 = flag;
									}
								}

								if (!flag2)
								{
									string text4 = text3 + ".new";
									if (File.Exists(text4))
									{
										File.Delete(text4);
									}
									File.Copy(text, text4, true);
									if (File.Exists(text3))
									{
										try
										{
											File.Delete(text3);
										}
										catch (Exception ex)
										{
											ProjectData.SetProjectError(ex);
											Exception ex2 = ex;
											File.Move(text3, text3 + ".old-" + DateTime.UtcNow.Ticks);
											ProjectData.ClearProjectError();
										}
									}
									File.Move(text4, text3);

									if (new FileInfo(text3).Length != new FileInfo(text).Length)
									{
										result = "";
										return result;
									}

									ApplyAdminOnlyAcl(text3, false);
								}

								CleanupOldCopies(text2);
							}
							if (!IsTrustedTrayExecutable(text3))
							{
								result = "";
							}
							else
							{
								SetSystrayPath(text3);
								RemoveProgramDataCopy(text3);
								result = text3;
							}
						}
					}
				}
			}
			catch (Exception ex3)
			{
				ProjectData.SetProjectError(ex3);
				Exception ex4 = ex3;
				result = "";
				ProjectData.ClearProjectError();
			}
			return result;
		}

		private static int migrateDone = 0;

		public static void MigrateIfNeeded()
		{
			try
			{
				if (System.Threading.Interlocked.Exchange(ref migrateDone, 1) == 1) return;
				if (!provider.HasAdminRights()) return;
				string text = "";
				try
				{
					text = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\SystrayPath", true, false);
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					Exception ex2 = ex;
					text = "";
					ProjectData.ClearProjectError();
				}
				if (text == null)
				{
					text = "";
				}
				if (IsTrustedTrayExecutable(text))
				{
					RemoveProgramDataCopy(text);
					return;
				}
				string text2 = TrustedTrayPath();
				if (IsTrustedTrayExecutable(text2))
				{
					SetSystrayPath(text2);
					RemoveProgramDataCopy(text2);
					return;
				}
				if (Operators.CompareString(text.Trim(), "", false) != 0 && File.Exists(text.Trim()))
				{
					MigrateFromLockedCopy(Path.GetFullPath(text.Trim()));
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				ProjectData.ClearProjectError();
			}
		}

		private static void MigrateFromLockedCopy(string full)
		{
			string text = "";
			try
			{
				string text2 = TrustedFolder();
				if (Operators.CompareString(text2, "", false) == 0)
				{
					return;
				}
				if (!Directory.Exists(text2))
				{
					Directory.CreateDirectory(text2);
				}
				ApplyAdminOnlyAcl(text2, true);
				text = text2 + "mitetia_tray.exe.migrate";

				using(var fs = new System.IO.FileStream(full, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
				{    
				    if(!HandlePointsTo(fs.SafeFileHandle, full)) return;
				    var ts = fs.GetAccessControl();
				    if(!IsTrustedOwner(ts)) return;
				    if(!OnlyAdminsCanWrite(ts))  return;
				    if(File.Exists(text)) File.Delete(text);
				    using(var dst = new System.IO.FileStream(text, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
				    {    
				        fs.CopyTo(dst);
				    }
				}

				InstallFrom(text);
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				ProjectData.ClearProjectError();
			}
			finally
			{
				try
				{
					if (Operators.CompareString(text, "", false) != 0 && File.Exists(text))
					{
						File.Delete(text);
					}
				}
				catch (Exception ex3)
				{
					ProjectData.SetProjectError(ex3);
					Exception ex4 = ex3;
					ProjectData.ClearProjectError();
				}
			}
		}

		private static void SetSystrayPath(string path)
		{
			try
			{
				string text = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\SystrayPath", true, false);
				if (text == null)
				{
					text = "";
				}
				if (!string.Equals(text.Trim(), path, System.StringComparison.OrdinalIgnoreCase))
				{
					PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\SystrayPath", true, false, path);
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				ProjectData.ClearProjectError();
			}
		}

		private static void ApplyAdminOnlyAcl(string path, bool isFolder)
		{
			try
			{
				SecurityIdentifier securityIdentifier = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
				SecurityIdentifier securityIdentifier2 = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
				SecurityIdentifier securityIdentifier3 = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
				InheritanceFlags inheritanceFlags = InheritanceFlags.None;
				if (isFolder)
				{
					inheritanceFlags = (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
				}
				PropagationFlags propagationFlags = PropagationFlags.None;
				AccessControlType type = AccessControlType.Allow;
				FileSystemRights rights = FileSystemRights.FullControl;
				FileSystemRights rights2 = FileSystemRights.ReadAndExecute;

				if (isFolder)
				{
					if (!Directory.Exists(path))
					{
						return;
					}
					DirectorySecurity directorySecurity = new DirectorySecurity();
					directorySecurity.SetAccessRuleProtection(true, false);
					directorySecurity.AddAccessRule(new FileSystemAccessRule(securityIdentifier, rights, inheritanceFlags, propagationFlags, type));
					directorySecurity.AddAccessRule(new FileSystemAccessRule(securityIdentifier2, rights, inheritanceFlags, propagationFlags, type));
					directorySecurity.AddAccessRule(new FileSystemAccessRule(securityIdentifier3, rights2, inheritanceFlags, propagationFlags, type));
					Directory.SetAccessControl(path, directorySecurity);

					try
					{
						DirectorySecurity directorySecurity2 = new DirectorySecurity();
						directorySecurity2.SetOwner(securityIdentifier2);
						Directory.SetAccessControl(path, directorySecurity2);
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						Exception ex2 = ex;
						ProjectData.ClearProjectError();
					}

					return;
				}

				if (!File.Exists(path))
				{
					return;
				}

				FileSecurity fileSecurity = new FileSecurity();
				fileSecurity.SetAccessRuleProtection(true, false);
				fileSecurity.AddAccessRule(new FileSystemAccessRule(securityIdentifier, rights, type));
				fileSecurity.AddAccessRule(new FileSystemAccessRule(securityIdentifier2, rights, type));
				fileSecurity.AddAccessRule(new FileSystemAccessRule(securityIdentifier3, rights2, type));
				File.SetAccessControl(path, fileSecurity);

				try
				{
					FileSecurity fileSecurity2 = new FileSecurity();
					fileSecurity2.SetOwner(securityIdentifier2);
					File.SetAccessControl(path, fileSecurity2);
				}
				catch (Exception ex3)
				{
					ProjectData.SetProjectError(ex3);
					Exception ex4 = ex3;
					ProjectData.ClearProjectError();
				}
			}
			catch (Exception ex5)
			{
				ProjectData.SetProjectError(ex5);
				Exception ex6 = ex5;
				ProjectData.ClearProjectError();
			}
		}

		private static void RemoveProgramDataCopy(string installedPath)
		{
			try
			{
				string folderPath = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
				if (string.IsNullOrEmpty(folderPath))
				{
					return;
				}
				string text = Path.Combine(folderPath, "MiteTia");
				if (!Directory.Exists(text))
				{
					return;
				}
				string path = Path.Combine(text, TrayFileName);
				if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(installedPath), System.StringComparison.OrdinalIgnoreCase))
				{
					return;
				}
				if (File.Exists(path))
				{
					SafeDeleteFile(path);
				}
				string[] files = System.IO.Directory.GetFiles(text, "mitetia_tray.exe.old-*");
				for (int i = 0; i < files.Length; i = checked(i + 1))
				{
					SafeDeleteFile(files[i]);
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				ProjectData.ClearProjectError();
			}
		}

		private static bool HandlePointsTo(Microsoft.Win32.SafeHandles.SafeFileHandle h, string expected)
		{
			bool result;
			try
			{
				if (h == null || h.IsInvalid)	{ result = false; }
				else
				{
					var sb = new System.Text.StringBuilder(1024);
					uint n = TrayGetFinalPathNameByHandle(h, sb, (uint)sb.Capacity, 0);
					if (n == 0 || n >= sb.Capacity) { result = false; }
					else
					{
						string got = sb.ToString();
						if (got.StartsWith("\\\\?\\UNC\\", System.StringComparison.OrdinalIgnoreCase)) { result = false; }
						else
						{
							if (got.StartsWith("\\\\?\\")) { got = got.Substring(4); }
							result = string.Equals(got, Path.GetFullPath(expected), System.StringComparison.OrdinalIgnoreCase);
						}
					}
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				result = false;
				ProjectData.ClearProjectError();
			}
			return result;
		}

		private static bool SafeDeleteFile(string path)
		{
			bool result;
			try
			{
				using (Microsoft.Win32.SafeHandles.SafeFileHandle safeFileHandle = TrayCreateFile(path, 65664u, 7u, IntPtr.Zero, 3u, 2097152u, IntPtr.Zero))
				{
					if (safeFileHandle == null || safeFileHandle.IsInvalid)
					{
						result = false;
					}
					else if (!HandlePointsTo(safeFileHandle, path))
					{
						result = false;
					}
					else
					{
						TrayFileDispositionInfo trayFileDispositionInfo = default(TrayFileDispositionInfo);
						trayFileDispositionInfo.DeleteFile = true;
						result = TraySetFileInformationByHandle(safeFileHandle, 4, ref trayFileDispositionInfo, (uint)Marshal.SizeOf(typeof(TrayFileDispositionInfo)));
					}
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				result = false;
				ProjectData.ClearProjectError();
			}
			return result;
		}

		private static void CleanupOldCopies(string folder)
		{
			try
			{
				string[] files = System.IO.Directory.GetFiles(folder, "mitetia_tray.exe.old-*");
				for (int i = 0; i < files.Length; i = checked(i + 1))
				{
					string text = files[i];
					try
					{
						File.Delete(text);
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						Exception ex2 = ex;
						ProjectData.ClearProjectError();
					}
				}
			}
			catch (Exception ex3)
			{
				ProjectData.SetProjectError(ex3);
				Exception ex4 = ex3;
				ProjectData.ClearProjectError();
			}
		}

		private static bool IsUnderProgramFiles(string full)
		{
			List<string> list = new List<string>();
			try
			{
				list.Add(Environment.GetEnvironmentVariable("ProgramW6432"));
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				ProjectData.ClearProjectError();
			}
			list.Add(Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles));
			list.Add(Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86));
			List<string>.Enumerator enumerator = list.GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					string current = enumerator.Current;
					if (!string.IsNullOrEmpty(current))
					{
						string text = current.TrimEnd(new char[]
						{
							'\\'
						}) + "\\";
						if (full.StartsWith(text, System.StringComparison.OrdinalIgnoreCase))
						{
							bool result = true;
							return result;
						}
					}
				}
			}
			finally
			{
				enumerator.Dispose();
			}
			return false;
		}

		private static bool IsTrustedSid(string sid)
		{
			bool result;
			if (Operators.CompareString(sid, "S-1-5-18", false) == 0 || Operators.CompareString(sid, "S-1-5-32-544", false) == 0 || Operators.CompareString(sid, "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464", false) == 0)
			{
				result = true;
			}
			else
			{
				if (sid.StartsWith("S-1-5-21-"))
				{
					if (sid.EndsWith("-512") || sid.EndsWith("-519"))
					{
						result = true;
						return result;
					}
				}
				result = false;
			}
			return result;
		}

		private static bool OnlyAdminsCanWrite(System.Security.AccessControl.FileSystemSecurity sec)
		{
			int num = (int)(FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership);
			num |= 268435456;
			num |= 1073741824;
			bool flag;
			IEnumerator enumerator = sec.GetAccessRules(true, true, typeof(SecurityIdentifier)).GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					FileSystemAccessRule fileSystemAccessRule = (FileSystemAccessRule)enumerator.Current;
					if (fileSystemAccessRule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow && (fileSystemAccessRule.PropagationFlags & PropagationFlags.InheritOnly) != PropagationFlags.InheritOnly)
					{
						if ((fileSystemAccessRule.FileSystemRights & (FileSystemRights)num) != (FileSystemRights)0)
						{
							if (!IsTrustedSid(fileSystemAccessRule.IdentityReference.Value))
							{
								flag = false;
								return flag;
							}
						}
					}
				}
			}
			finally
			{
				if (enumerator is IDisposable)
				{
					(enumerator as IDisposable).Dispose();
				}
			}
			flag = true;
			return flag;
		}

		private static bool IsTrustedOwner(System.Security.AccessControl.FileSystemSecurity sec)
		{
			bool result;
			try
			{
				IdentityReference owner = sec.GetOwner(typeof(SecurityIdentifier));
				result = (owner != null && IsTrustedSid(owner.Value));
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				result = false;
				ProjectData.ClearProjectError();
			}
			return result;
		}

		private static bool IsAdminOwned(string full)
		{
			bool result;
			try
			{
				FileSystemSecurity accessControl = File.GetAccessControl(full);
				IdentityReference owner = accessControl.GetOwner(typeof(SecurityIdentifier));
				result = (owner != null && IsTrustedSid(owner.Value));
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				result = false;
				ProjectData.ClearProjectError();
			}
			return result;
		}
	}
}
