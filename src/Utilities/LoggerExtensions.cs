/*
 * Adds the caller's member name, file path and line number to a logger's context through
 * compiler-supplied caller attributes, and also offers a context whose MemberName is a fixed row
 * of dashes.
 */
using System.Runtime.CompilerServices;
using Serilog;

namespace SyleTia.Utilities
{
	public static class LoggerExtensions
	{
		public const string MemberNameProperty = "MemberName";

		public static ILogger MemberName(
			this ILogger logger,
			[CallerMemberName] string memberName = "",
			[CallerFilePath] string sourceFilePath = "",
			[CallerLineNumber] int sourceLineNumber = 0)
		{
			return logger.ForContext(MemberNameProperty, memberName)
				.ForContext("FilePath", sourceFilePath)
				.ForContext("LineNumber", sourceLineNumber);
		}

		public static ILogger BuildStartContext(this ILogger logger)
        {
			return logger.ForContext(MemberNameProperty, "----------");
        }
	}
}
