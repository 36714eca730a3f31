[System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.3.37.35081")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
internal static class ThisAssembly {
    internal const string AssemblyVersion = "2.1.0.0";
    internal const string AssemblyFileVersion = "2.1.25.868";
    internal const string AssemblyInformationalVersion = "2.1.25+64035d8750";
    internal const string AssemblyName = "BlobTransfer.LiteChunkStore";
    internal const string AssemblyTitle = "BlobTransfer.LiteChunkStore";
    internal const string AssemblyConfiguration = "Release";
    internal const string GitCommitId = "64035d8750f365a79fa3198a2ba8effbd4edc772";
    internal const bool IsPublicRelease = true;
    internal const bool IsPrerelease = false;
    internal const string RootNamespace = "BlobTransfer.LiteChunkStore";
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(638689157570000000L, System.DateTimeKind.Utc);
}
