/*
 * Constants describing this assembly's build, for code that needs to report them: its
 * configuration, name, title, root namespace, source commit identifier and several version
 * strings.
 */
using System;

#pragma warning disable 1591

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.5.103.7477")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
internal static class ThisAssembly {
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "0.0.0.29890";
    internal const string AssemblyInformationalVersion = "0.0.0+74c229f027";
    internal const string AssemblyName = "opc-ua-dotnet-std-sdk";
    internal const string AssemblyTitle = "opc-ua-dotnet-std-sdk";
    internal const string AssemblyVersion = "0.0.0.0";
    internal const string GitCommitId = "74c229f027861c570e7cabd7833ddfcc3a4f4990";
    /// <summary>
    /// The only member that is not a constant: a static readonly UTC DateTime built from a tick
    /// count.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitDate = new DateTime(639118618980000000L, DateTimeKind.Utc);
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = false;
    internal const string RootNamespace = "opc_ua_dotnet_std_sdk";
}
