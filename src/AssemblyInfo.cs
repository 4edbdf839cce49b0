using System.Reflection;
using System.Runtime.CompilerServices;
using MiroLor;

[assembly: AssemblyTitle(BuildInfo.Name)]
[assembly: AssemblyProduct(BuildInfo.Name)]
[assembly: AssemblyVersion(BuildInfo.AssemblyVersion)]
[assembly: AssemblyFileVersion(BuildInfo.AssemblyVersion)]
[assembly: AssemblyInformationalVersion(BuildInfo.Version)]
[assembly: InternalsVisibleTo("MiroLor.Tests")]
