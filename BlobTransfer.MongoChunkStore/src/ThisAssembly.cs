[System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.3.37.35081")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>
    /// The version of the assembly.
    /// </summary>
    internal const string AssemblyVersion = "2.1.0.0";
    /// <summary>
    /// The version of the binary file.
    /// </summary>
    internal const string AssemblyFileVersion = "2.1.25.868";
    /// <summary>
    /// The version of the assembly for informational uses and display.
    /// </summary>
    internal const string AssemblyInformationalVersion = "2.1.25+64035d8750";
    /// <summary>
    /// The simple name of the assembly.
    /// </summary>
    internal const string AssemblyName = "BlobTransfer.MongoChunkStore";
    /// <summary>
    /// The title of the assembly.
    /// </summary>
    internal const string AssemblyTitle = "BlobTransfer.MongoChunkStore";
    /// <summary>
    /// The configuration of the assembly, such as Release or Debug.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";
    /// <summary>
    /// The full 40-character commit ID from git source control for the most recent commit to affect the project directory.
    /// </summary>
    /// <remarks>
    /// This is <c>null</c> if the source is not within a git repository.
    /// </remarks>
    internal const string GitCommitId = "64035d8750f365a79fa3198a2ba8effbd4edc772";
    /// <summary>
    /// A value indicating whether the project resides in a git working directory with no uncommitted changes
    /// and the HEAD commit is published (pushed to a remote branch).
    /// </summary>
    internal const bool IsPublicRelease = true;

    /// <summary>
    /// A value indicating whether the project resides in a git working directory with one or more unpublished commits.
    /// </summary>
    internal const bool IsPrerelease = false;

    /// <summary>
    /// Gets the root namespace for the project.
    /// </summary>
    internal const string RootNamespace = "BlobTransfer.MongoChunkStore";
    /// <summary>
    /// The last modified date (in UTC) from git for the most recent commit to affect the project directory.
    /// </summary>
    /// <remarks>
    /// This is the year 1 if the source is not within a git repository.
    /// </remarks>
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(638689157570000000L, global::System.DateTimeKind.Utc);
}
