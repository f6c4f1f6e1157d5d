/*
 * Installs the tray executable into a fixed subfolder of the 64-bit Program Files directory and
 * decides whether a given tray executable path can be relied on. InstallFrom copies a source file
 * in through a ".new" staging file and locks the folder and file down with an explicit
 * System/Administrators/Users ACL. It then verifies the result with IsTrustedTrayExecutable,
 * records the path in the SystrayPath registry value and deletes stale copies under ProgramData.
 * MigrateIfNeeded runs at most once per process: it keeps a registered path that already passes
 * the checks, falls back to the Program Files location, and otherwise copies the registered file
 * through an open, verified handle. Nearly every method swallows exceptions and reports failure as
 * false or an empty string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualBasic.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DortaLia
{
	internal sealed class TrayInstallLocation
	{
		/// <summary>
		/// Name of the installed copy. The ".old-*" patterns and the ".migrate" name below spell
		/// this name out literally, so changing it does not change them.
		/// </summary>
		public const string TrayFileName = "mitetia_tray.exe";

		[DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern Microsoft.Win32.SafeHandles.SafeFileHandle TrayCreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern uint TrayGetFinalPathNameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, System.Text.StringBuilder lpszFilePath, uint cchFilePath, uint dwFlags);

		[DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
		private static extern bool TraySetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, int FileInformationClass, ref TrayFileDispositionInfo lpFileInformation, uint dwBufferSize);

		/// <summary>
		/// Marshalled as a single byte, so Marshal.SizeOf in SafeDeleteFile reports a one-byte
		/// buffer for SetFileInformationByHandle.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct TrayFileDispositionInfo
		{
			[MarshalAs(UnmanagedType.U1)]
			public bool DeleteFile;
		}

		private const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

		/// <summary>
		/// All members are static; the private constructor prevents instances.
		/// </summary>
		private TrayInstallLocation() { }

		/// <summary>
		/// Prefers ProgramW6432 so that a 32-bit process still gets the 64-bit Program Files folder
		/// rather than the x86 one, then falls back to SpecialFolder.ProgramFiles. It returns ""
		/// when neither is available, otherwise a path ending in a backslash so callers can append
		/// file names directly.
		/// </summary>
		public static string TrustedFolder()
		{
			string programFiles = "";
			try
			{
				programFiles = Environment.GetEnvironmentVariable("ProgramW6432");
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				programFiles = "";
				ProjectData.ClearProjectError();
			}
			if (string.IsNullOrEmpty(programFiles))
			{
				programFiles = Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
			}

			string result;
			if (string.IsNullOrEmpty(programFiles))
			{
				result = "";
			}
			else
			{
				result = Path.Combine(programFiles, "MiteTia") + "\\";
			}
			return result;
		}

		/// <summary>
		/// An empty folder yields an empty path, which IsTrustedTrayExecutable rejects at its first
		/// check.
		/// </summary>
		public static string TrustedTrayPath()
		{
			string folder = TrustedFolder();
			string result;
			if (Operators.CompareString(folder, "", false) == 0)
			{
				result = "";
			}
			else
			{
				result = folder + TrayFileName;
			}
			return result;
		}

		/// <summary>
		/// Every check must pass, and any exception along the way yields false. Both the file and
		/// its containing directory are checked, because a folder that others can write to would
		/// let the file be replaced even if the file's own ACL is strict.
		/// </summary>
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
					// GetFullPath collapses ".." segments before the prefix test, so "C:\Program
					// Files\..\Temp\x.exe" is compared as "C:\Temp\x.exe" and fails.
					string fullPath = Path.GetFullPath(path.Trim());
					if (!File.Exists(fullPath))
					{
						result = false;
					}
					else if (!IsUnderProgramFiles(fullPath))
					{
						result = false;
					}
					else if (!OnlyAdminsCanWrite(File.GetAccessControl(fullPath)))
					{
						result = false;
					}
					else if (!OnlyAdminsCanWrite(System.IO.Directory.GetAccessControl(Path.GetDirectoryName(fullPath))))
					{
						result = false;
					}
					else if (!IsTrustedOwner(File.GetAccessControl(fullPath)))
					{
						result = false;
					}
					else if (!IsTrustedOwner(System.IO.Directory.GetAccessControl(Path.GetDirectoryName(fullPath))))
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
				result = false;
				ProjectData.ClearProjectError();
			}
			return result;
		}

		/// <summary>
		/// Returns the installed path, or "" on any failure. The registry is only updated after the
		/// final trust check on the target passes.
		/// </summary>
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
					string sourcePath = Path.GetFullPath(sourceExe.Trim());
					if (!File.Exists(sourcePath))
					{
						result = "";
					}
					else
					{
						string folder = TrustedFolder();
						if (Operators.CompareString(folder, "", false) == 0)
						{
							result = "";
						}
						else
						{
							string targetPath = folder + TrayFileName;
							// When the source already is the target, copying is skipped and the
							// file is only re-verified below.
							if (!string.Equals(sourcePath, targetPath, System.StringComparison.OrdinalIgnoreCase))
							{
								if (!Directory.Exists(folder))
								{
									Directory.CreateDirectory(folder);
								}

								// Trust is captured before ApplyAdminOnlyAcl rewrites the folder
								// ACL. A target that only became acceptable through that rewrite
								// is therefore not treated as up to date and gets recopied.
								bool targetWasTrusted = IsTrustedTrayExecutable(targetPath);

								ApplyAdminOnlyAcl(folder, true);

								bool upToDate = false;
								if (File.Exists(targetPath))
								{
									FileInfo sourceInfo = new FileInfo(sourcePath);
									FileInfo targetInfo = new FileInfo(targetPath);
									// Up to date means equal length and a target not older than
									// the source. Example: source 1000 bytes written at 10:00,
									// target 1000 bytes written at 10:05 gives true; a 999-byte
									// target gives false.
									upToDate = (sourceInfo.Length == targetInfo.Length && DateTime.Compare(targetInfo.LastWriteTimeUtc, sourceInfo.LastWriteTimeUtc) >= 0);
									if (upToDate)
									{
										upToDate = targetWasTrusted;
									}
								}

								if (!upToDate)
								{
									// Copying into a ".new" file first means the target name only
									// ever refers to a completely copied file.
									string newPath = targetPath + ".new";
									if (File.Exists(newPath))
									{
										File.Delete(newPath);
									}
									File.Copy(sourcePath, newPath, true);
									if (File.Exists(targetPath))
									{
										try
										{
											// If deleting the current target throws, it is renamed
											// with a ".old-<ticks>" suffix so the move below can
											// proceed. CleanupOldCopies later tries to remove such
											// files, and an exception from the rename reaches the
											// outer catch.
											File.Delete(targetPath);
										}
										catch (Exception ex)
										{
											ProjectData.SetProjectError(ex);
											File.Move(targetPath, targetPath + ".old-" + DateTime.UtcNow.Ticks);
											ProjectData.ClearProjectError();
										}
									}
									File.Move(newPath, targetPath);

									// A length mismatch after the move returns "" without writing
									// the registry.
									if (new FileInfo(targetPath).Length != new FileInfo(sourcePath).Length)
									{
										return "";
									}

									ApplyAdminOnlyAcl(targetPath, false);
								}

								CleanupOldCopies(folder);
							}
							// Final gate for both the copy path and the already-in-place path:
							// only a target passing every check is registered and returned.
							if (!IsTrustedTrayExecutable(targetPath))
							{
								result = "";
							}
							else
							{
								SetSystrayPath(targetPath);
								RemoveProgramDataCopy(targetPath);
								result = targetPath;
							}
						}
					}
				}
			}
			catch (Exception ex3)
			{
				ProjectData.SetProjectError(ex3);
				result = "";
				ProjectData.ClearProjectError();
			}
			return result;
		}

		/// <summary>
		/// 0 until the first MigrateIfNeeded call and 1 afterwards. It is swapped atomically so
		/// that concurrent callers do not both migrate.
		/// </summary>
		private static int migrateDone = 0;

		public static void MigrateIfNeeded()
		{
			try
			{
				// The flag is set even when this attempt then returns early, for example without
				// admin rights, so later calls in the same process do nothing.
				if (System.Threading.Interlocked.Exchange(ref migrateDone, 1) == 1) return;
				if (!provider.HasAdminRights()) return;
				string systrayPath = "";
				try
				{
					systrayPath = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\SystrayPath", true, false);
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					systrayPath = "";
					ProjectData.ClearProjectError();
				}
				if (systrayPath == null)
				{
					systrayPath = "";
				}
				// A registered path that already passes every check is kept, and only the
				// ProgramData leftovers are removed.
				if (IsTrustedTrayExecutable(systrayPath))
				{
					RemoveProgramDataCopy(systrayPath);
					return;
				}
				string trustedPath = TrustedTrayPath();
				if (IsTrustedTrayExecutable(trustedPath))
				{
					SetSystrayPath(trustedPath);
					RemoveProgramDataCopy(trustedPath);
					return;
				}
				// A registered file that exists but failed the checks is copied only through
				// MigrateFromLockedCopy's handle-based checks.
				if (Operators.CompareString(systrayPath.Trim(), "", false) != 0 && File.Exists(systrayPath.Trim()))
				{
					MigrateFromLockedCopy(Path.GetFullPath(systrayPath.Trim()));
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
		}

		/// <summary>
		/// The ownership and ACL checks read the same open stream that is copied. FileShare.Read
		/// keeps other writers out while it is open, so the bytes copied belong to the file that
		/// was checked.
		/// </summary>
		private static void MigrateFromLockedCopy(string full)
		{
			string migratePath = "";
			try
			{
				string folder = TrustedFolder();
				if (Operators.CompareString(folder, "", false) == 0)
				{
					return;
				}
				if (!Directory.Exists(folder))
				{
					Directory.CreateDirectory(folder);
				}
				ApplyAdminOnlyAcl(folder, true);
				migratePath = folder + "mitetia_tray.exe.migrate";

				using(var fs = new System.IO.FileStream(full, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
				{    
				    // Rejects the copy when the handle's final path differs from the requested
				    // one, for example after a link was followed.
				    if(!HandlePointsTo(fs.SafeFileHandle, full)) return;
				    var security = fs.GetAccessControl();
				    if(!IsTrustedOwner(security)) return;
				    if(!OnlyAdminsCanWrite(security))  return;
				    if(File.Exists(migratePath)) File.Delete(migratePath);
				    // CreateNew throws if a ".migrate" file reappears between the delete and the
				    // create; the catch then abandons the migration.
				    using(var dst = new System.IO.FileStream(migratePath, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
				    {    
				        fs.CopyTo(dst);
				    }
				}

				// The ".migrate" name differs from the target, so InstallFrom runs its full copy,
				// ACL and verification path.
				InstallFrom(migratePath);
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
			finally
			{
				try
				{
					// The temporary copy is removed whether or not the install succeeded.
					if (Operators.CompareString(migratePath, "", false) != 0 && File.Exists(migratePath))
					{
						File.Delete(migratePath);
					}
				}
				catch (Exception ex3)
				{
					ProjectData.SetProjectError(ex3);
					ProjectData.ClearProjectError();
				}
			}
		}

		/// <summary>
		/// Writes only when the trimmed current value differs case-insensitively, and ignores read
		/// or write failures.
		/// </summary>
		private static void SetSystrayPath(string path)
		{
			try
			{
				string current = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\SystrayPath", true, false);
				if (current == null)
				{
					current = "";
				}
				if (!string.Equals(current.Trim(), path, System.StringComparison.OrdinalIgnoreCase))
				{
					PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\SystrayPath", true, false, path);
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
		}

		/// <summary>
		/// Builds a fresh descriptor with inheritance blocked and inherited rules not copied. The
		/// result is exactly three allow rules: System and Administrators full control, Users read
		/// and execute. For folders the rules also flow to child files and subfolders. A missing
		/// path leaves everything unchanged.
		/// </summary>
		private static void ApplyAdminOnlyAcl(string path, bool isFolder)
		{
			try
			{
				SecurityIdentifier systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
				SecurityIdentifier adminsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
				SecurityIdentifier usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
				InheritanceFlags inheritanceFlags = InheritanceFlags.None;
				if (isFolder)
				{
					inheritanceFlags = (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
				}
				PropagationFlags propagationFlags = PropagationFlags.None;
				AccessControlType type = AccessControlType.Allow;
				FileSystemRights fullControl = FileSystemRights.FullControl;
				FileSystemRights readAndExecute = FileSystemRights.ReadAndExecute;

				if (isFolder)
				{
					if (!Directory.Exists(path))
					{
						return;
					}
					DirectorySecurity directorySecurity = new DirectorySecurity();
					directorySecurity.SetAccessRuleProtection(true, false);
					directorySecurity.AddAccessRule(new FileSystemAccessRule(systemSid, fullControl, inheritanceFlags, propagationFlags, type));
					directorySecurity.AddAccessRule(new FileSystemAccessRule(adminsSid, fullControl, inheritanceFlags, propagationFlags, type));
					directorySecurity.AddAccessRule(new FileSystemAccessRule(usersSid, readAndExecute, inheritanceFlags, propagationFlags, type));
					Directory.SetAccessControl(path, directorySecurity);

					// The owner is set in a separate call inside its own try, so failing to change
					// it leaves the access rules already applied.
					try
					{
						DirectorySecurity directoryOwner = new DirectorySecurity();
						directoryOwner.SetOwner(adminsSid);
						Directory.SetAccessControl(path, directoryOwner);
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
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
				fileSecurity.AddAccessRule(new FileSystemAccessRule(systemSid, fullControl, type));
				fileSecurity.AddAccessRule(new FileSystemAccessRule(adminsSid, fullControl, type));
				fileSecurity.AddAccessRule(new FileSystemAccessRule(usersSid, readAndExecute, type));
				File.SetAccessControl(path, fileSecurity);

				try
				{
					FileSecurity fileOwner = new FileSecurity();
					fileOwner.SetOwner(adminsSid);
					File.SetAccessControl(path, fileOwner);
				}
				catch (Exception ex3)
				{
					ProjectData.SetProjectError(ex3);
					ProjectData.ClearProjectError();
				}
			}
			catch (Exception ex5)
			{
				ProjectData.SetProjectError(ex5);
				ProjectData.ClearProjectError();
			}
		}

		/// <summary>
		/// Removes the tray copy and any ".old-*" copies from the CommonApplicationData subfolder,
		/// unless that copy is the installed path itself. Each file goes through SafeDeleteFile, so
		/// a path that resolves elsewhere is left alone.
		/// </summary>
		private static void RemoveProgramDataCopy(string installedPath)
		{
			try
			{
				string folderPath = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
				if (string.IsNullOrEmpty(folderPath))
				{
					return;
				}
				string dataFolder = Path.Combine(folderPath, "MiteTia");
				if (!Directory.Exists(dataFolder))
				{
					return;
				}
				string path = Path.Combine(dataFolder, TrayFileName);
				if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(installedPath), System.StringComparison.OrdinalIgnoreCase))
				{
					return;
				}
				if (File.Exists(path))
				{
					SafeDeleteFile(path);
				}
				string[] files = System.IO.Directory.GetFiles(dataFolder, "mitetia_tray.exe.old-*");
				for (int i = 0; i < files.Length; i = checked(i + 1))
				{
					SafeDeleteFile(files[i]);
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
		}

		/// <summary>
		/// Asks the system for the final path of the open handle and compares it with the full
		/// expected path, case-insensitively.
		/// </summary>
		private static bool HandlePointsTo(Microsoft.Win32.SafeHandles.SafeFileHandle handle, string expected)
		{
			bool result;
			try
			{
				if (handle == null || handle.IsInvalid)	{ result = false; }
				else
				{
					var sb = new System.Text.StringBuilder(1024);
					uint length = TrayGetFinalPathNameByHandle(handle, sb, (uint)sb.Capacity, 0);
					// Zero signals failure; a length at or above the capacity means the path did
					// not fit in 1024 characters. Both count as a mismatch.
					if (length == 0 || length >= sb.Capacity) { result = false; }
					else
					{
						string finalPath = sb.ToString();
						if (finalPath.StartsWith("\\\\?\\UNC\\", System.StringComparison.OrdinalIgnoreCase)) { result = false; }
						else
						{
							// Example: "\\?\C:\Dir\f.exe" becomes "C:\Dir\f.exe" before the
							// comparison; UNC results were already rejected above.
							if (finalPath.StartsWith("\\\\?\\")) { finalPath = finalPath.Substring(4); }
							result = string.Equals(finalPath, Path.GetFullPath(expected), System.StringComparison.OrdinalIgnoreCase);
						}
					}
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				result = false;
				ProjectData.ClearProjectError();
			}
			return result;
		}

		/// <summary>
		/// Opens the file, confirms through HandlePointsTo that the handle is the named file, and
		/// then marks it for deletion by handle. Deletion takes effect once the handle is closed at
		/// the end of the using block. It returns false on any failure.
		/// </summary>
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
				result = false;
				ProjectData.ClearProjectError();
			}
			return result;
		}

		/// <summary>
		/// Each deletion has its own try, so one file that cannot be deleted does not stop the
		/// others.
		/// </summary>
		private static void CleanupOldCopies(string folder)
		{
			try
			{
				string[] files = System.IO.Directory.GetFiles(folder, "mitetia_tray.exe.old-*");
				for (int i = 0; i < files.Length; i = checked(i + 1))
				{
					string oldCopy = files[i];
					try
					{
						File.Delete(oldCopy);
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						ProjectData.ClearProjectError();
					}
				}
			}
			catch (Exception ex3)
			{
				ProjectData.SetProjectError(ex3);
				ProjectData.ClearProjectError();
			}
		}

		/// <summary>
		/// Collects up to three Program Files roots, skipping null or empty ones.
		/// </summary>
		private static bool IsUnderProgramFiles(string full)
		{
			List<string> roots = new List<string>();
			try
			{
				roots.Add(Environment.GetEnvironmentVariable("ProgramW6432"));
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
			roots.Add(Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles));
			roots.Add(Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86));
			List<string>.Enumerator enumerator = roots.GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					string root = enumerator.Current;
					if (!string.IsNullOrEmpty(root))
					{
						// The appended backslash keeps "C:\Program FilesX\a.exe" from matching the
						// root "C:\Program Files".
						string prefix = root.TrimEnd(new char[]
						{
							'\\'
						}) + "\\";
						if (full.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
						{
							return true;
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

		/// <summary>
		/// Accepts exact matches of the fixed SIDs listed and TrustedInstallerSid, or SIDs starting
		/// with "S-1-5-21-" that end in one of the listed suffixes. All comparisons are binary and
		/// case-sensitive.
		/// </summary>
		private static bool IsTrustedSid(string sid)
		{
			bool result;
			if (Operators.CompareString(sid, "S-1-5-18", false) == 0 || Operators.CompareString(sid, "S-1-5-32-544", false) == 0 || Operators.CompareString(sid, TrustedInstallerSid, false) == 0)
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

		/// <summary>
		/// Scans explicit and inherited rules as SIDs. Any allow rule that applies to this object
		/// itself and grants any right in the write mask must belong to a trusted SID. Deny rules
		/// are not considered, and an empty rule list returns true. Example: Users with
		/// ReadAndExecute passes, while Users with Modify fails because Modify includes WriteData.
		/// </summary>
		private static bool OnlyAdminsCanWrite(System.Security.AccessControl.FileSystemSecurity sec)
		{
			int writeRights = (int)(FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership);
			writeRights |= 268435456;
			writeRights |= 1073741824;
			IEnumerator enumerator = sec.GetAccessRules(true, true, typeof(SecurityIdentifier)).GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					FileSystemAccessRule rule = (FileSystemAccessRule)enumerator.Current;
					// Inherit-only rules affect only children, so they are skipped.
					if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow && (rule.PropagationFlags & PropagationFlags.InheritOnly) != PropagationFlags.InheritOnly)
					{
						if ((rule.FileSystemRights & (FileSystemRights)writeRights) != (FileSystemRights)0)
						{
							if (!IsTrustedSid(rule.IdentityReference.Value))
							{
								return false;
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
			return true;
		}

		/// <summary>
		/// Reads the owner as a SID; a missing owner or any exception yields false.
		/// </summary>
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
				result = false;
				ProjectData.ClearProjectError();
			}
			return result;
		}

		/// <summary>
		/// Same owner test as IsTrustedOwner, but it reads the file's security by path itself.
		/// </summary>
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
				result = false;
				ProjectData.ClearProjectError();
			}
			return result;
		}
	}
}
