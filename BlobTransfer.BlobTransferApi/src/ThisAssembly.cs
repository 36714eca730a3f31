/*
 * Build constants describing this assembly: its name, configuration, version strings, source
 * commit and whether it is a public release.
 */
using System;
using System.Diagnostics.CodeAnalysis;

[ExcludeFromCodeCoverage]
static class ThisAssembly {
    internal const string AssemblyVersion = "2.1.0.0";
    internal const string AssemblyFileVersion = "2.1.25.868";
    internal const string AssemblyInformationalVersion = "2.1.25+64035d8750";
    internal const string AssemblyName = "BlobTransfer.BlobTransferApi";
    internal const string AssemblyTitle = "BlobTransfer.BlobTransferApi";
    internal const string AssemblyConfiguration = "Release";
    internal const string GitCommitId = "64035d8750f365a79fa3198a2ba8effbd4edc772";
    /// <summary>
    /// Built from a tick count in UTC rather than a literal, because a DateTime cannot be a const.
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime(638689157570000000, DateTimeKind.Utc);
    internal const bool IsPublicRelease = true;
    internal const bool IsPrerelease = false;
    internal const string RootNamespace = "BlobTransfer.BlobTransferApi";
}
