/* 2.0.138+0b06c4ba3f */
using System;

[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.3.37.35081")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
static class ThisAssembly
{
    /// \u003csummary\u003eThe version assigned to this project by Nerdbank.GitVersioning.\u003c/summary\u003e
    internal const string AssemblyVersion = "2.0.0.0";
    internal const string AssemblyFileVersion = "2.0.138.1547";
    internal const string AssemblyInformationalVersion = "2.0.138+0b06c4ba3f";
    internal const string AssemblyName = "Garrato.CsUtils.Actor";
    internal const string AssemblyTitle = "Garrato.CsUtils.Actor";
    internal const string AssemblyConfiguration = "Release";
    internal const string GitCommitId = "0b06c4ba3ffba624d1798d5ec468cd31a67fcd6b";
    internal static readonly DateTime GitCommitDate = new DateTime(638689148940000000L, DateTimeKind.Utc);
    internal const bool IsPublicRelease = true;
    internal const bool IsPrerelease = false;
    internal const string RootNamespace = "Garrato.CsUtils.Actor";
}
