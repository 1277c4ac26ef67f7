/*
 * Holds the command names that the build integration recognises and maps a command name to the
 * build flags it implies. Names are compared with string ==, so matching is exact and
 * case-sensitive.
 */
namespace SyleTia.BuildCommon
{
    internal static class Commands
    {
        public const string vsBuildSolution     = "Build.BuildSolution";
        public const string vsRebuildSolution   = "Build.RebuildSolution";
        public const string vsCleanSolution     = "Build.CleanSolution";
        public const string vsBuildSelection    = "Build.BuildSelection";
        public const string vsRebuildSelection  = "Build.RebuildSelection";
        public const string vsCleanSelection    = "Build.CleanSelection";
        public const string vsBatchBuild        = "Build.BatchBuild";
        public const string vsDebugStart        = "Debug.Start";
        public const string vsBuildDocument     = "Build.BuildDocument";
        public const string vsRebuildDocument   = "Build.RebuildDocument";
        public const string vsCleanDocument     = "Build.CleanDocument";
        public const string vsBuildCancel       = "Build.Cancel";
        public const string vsBuildCancelCMake2017 = "CMake.CMake.CancelBuild";

        /// <summary>
        /// Solution and selection variants share the same flags. Document-level, cancel and
        /// Debug.Start commands, null and any unknown name all fall to None. For example
        /// "Build.CleanSelection" yields Clean, while "Build.CleanDocument" yields None.
        /// </summary>
        public static BuildManager.BuildFlags GetCommandBuildFlags(string commandName)
        {
            BuildManager.BuildFlags flags = BuildManager.BuildFlags.None;

            if (commandName == vsRebuildSolution || commandName == vsRebuildSelection)
            {
                flags = BuildManager.BuildFlags.Rebuild;
            }
            else if (commandName == vsCleanSolution || commandName == vsCleanSelection)
            {
                flags = BuildManager.BuildFlags.Clean;
            }
            else if (commandName == vsBatchBuild)
            {
                flags = BuildManager.BuildFlags.BatchBuild;
            }

            return flags;
        }
    }
}
