// Stand-in for .NET Framework's System.DirectoryServices.AccountManagement.dll (see the .csproj): its identity.
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]
[assembly: AssemblyFileVersion("4.0.0.0")]
[assembly: AssemblyTitle("System.DirectoryServices.AccountManagement (stand-in over LDAP for Mono on Linux)")]
