namespace SnippetEngine
{
    public static class SnippetEngineVersion
    {
        public const string VersionString = "SnippetEngine V. 0.4 (alpha)";
        public const int MajorVersion = 0;
        public const int MinorVersion = 4;

        public const string ReleaseDate = "15.01.2017";
        public const string Programmer = "Alex Muster";

        /// <summary>
        /// Minimal version of snippet executables, that are runnable by this engine.
        /// </summary>
        public static short ExecutableMinimalVersion {
            get
            {
                // Same constant the loader compares a file's format revision against; files with a
                // higher revision are rejected.
                return SnippetExecutable.SnipExecMinVersion;
            }
        }
    }
}
