// Stand-in for .NET Framework's System.DirectoryServices.dll (see System.DirectoryServices.csproj):
// the assembly's identity, and the stand-in for System.DirectoryServices.AccountManagement, which
// binds and searches through this assembly's internal DirectoryServer, as the real one builds on
// System.DirectoryServices.
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyVersion("4.0.0.0")]
[assembly: AssemblyFileVersion("4.0.0.0")]
[assembly: AssemblyTitle("System.DirectoryServices (stand-in over Novell.Directory.Ldap for Mono on Linux)")]
[assembly: InternalsVisibleTo("System.DirectoryServices.AccountManagement")]
