/// <summary>
/// Holds compile-time constants for this assembly's version numbers, name, build configuration and
/// source control commit, for use inside the assembly.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.3.37.35081")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
internal static class ThisAssembly
{
    internal const string AssemblyVersion = "2.0.0.0";
    internal const string AssemblyFileVersion = "2.0.138.1547";
    internal const string AssemblyInformationalVersion = "2.0.138+0b06c4ba3f";
    internal const string AssemblyName = "Garrato.CsUtils.Drapi";
    internal const string AssemblyTitle = "Garrato.CsUtils.Drapi";
    internal const string AssemblyConfiguration = "Release";
    /// <summary>
    /// Identifies the exact commit the assembly was built from; the informational version carries
    /// its short form.
    /// </summary>
    internal const string GitCommitId = "0b06c4ba3ffba624d1798d5ec468cd31a67fcd6b";
    internal const bool IsPublicRelease = true;
    internal const bool IsPrerelease = false;
    internal const string RootNamespace = "Garrato.CsUtils.Drapi";
    /// <summary>
    /// Stored as ticks with UTC kind.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(638689148940000000, global::System.DateTimeKind.Utc);
}
