namespace BlobTransfer
{
    [System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.3.37.35081")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal static class ThisAssembly
    {
        /// <summary>The version assigned to the current assembly.</summary>
        internal const string AssemblyVersion = "2.1.0.0";
        /// <summary>The informational version assigned to the current assembly.</summary>
        internal const string AssemblyInformationalVersion = "2.1.25+64035d8750";
        /// <summary>The file version assigned to the current assembly.</summary>
        internal const string AssemblyFileVersion = "2.1.25.868";
        /// <summary>The Git commit ID of the source code from which this assembly was built.</summary>
        internal const string GitCommitId = "64035d8750f365a79fa3198a2ba8effbd4edc772";
        /// <summary>The Git commit date, expressed in UTC, of the source code from which this assembly was built.</summary>
        internal static readonly System.DateTime GitCommitDate = new System.DateTime(638689157570000000L, System.DateTimeKind.Utc);
        /// <summary>The name or title of the current assembly.</summary>
        internal const string AssemblyName = "BlobTransfer.BlobTransfer";
        /// <summary>The name or title of the current assembly.</summary>
        internal const string AssemblyTitle = "BlobTransfer.BlobTransfer";
        /// <summary>The build configuration (Debug or Release) applied to this compilation.</summary>
        internal const string AssemblyConfiguration = "Release";
        /// <summary>The root namespace of the executing project.</summary>
        internal const string RootNamespace = "BlobTransfer.BlobTransfer";
        /// <summary>A value indicating whether the working copy of the source code had no pending changes when it was compiled.</summary>
        internal const bool IsPublicRelease = true;
        /// <summary>A value indicating whether this is a pre-release build.</summary>
        internal const bool IsPrerelease = false;
    }
}
