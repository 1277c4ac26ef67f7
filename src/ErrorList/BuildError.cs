/*
 * Holds one diagnostic entry for the error list: severity, location, message, code, and the tool
 * and project that produced it. Values are set once in the constructor and then only read, for
 * instance by the table snapshot when it fills columns.
 */
using Microsoft.VisualStudio.Shell.Interop;
using System;

namespace SyleTia.ErrorList
{
    internal sealed class BuildError : IEquatable<BuildError>
    {
        public __VSERRORCATEGORY ErrorSeverity { get; private set; }
        public string DocumentName { get; private set; }
        /// <summary>
        /// Line and column are zero-based here, because ListErrorsEngine shifts the one-based
        /// values it receives down by one before building the entry.
        /// </summary>
        public int Line { get; private set; }
        public int Column { get; private set; }
        public string Text { get; private set; }
        public string ErrorCode { get; private set; }
        public string BuildTool { get; private set; }
        public string ProjectName { get; private set; }
        public string ProjectPath { get; private set; }

        public BuildError(__VSERRORCATEGORY errorSeverity,
                          string documentName,
                          int line,
                          int column,
                          string text,
                          string errorCode,
                          string buildTool,
                          string projectName,
                          string projectPath)
        {
            this.ErrorSeverity = errorSeverity;
            this.DocumentName = documentName;
            this.Line = line;
            this.Column = column;
            this.Text = text;
            this.ErrorCode = errorCode;
            this.BuildTool = buildTool;
            this.ProjectName = projectName;
            this.ProjectPath = projectPath;
        }

        /// <summary>
        /// Compares every property except ProjectName, so two entries that differ only in project
        /// name count as equal. String properties compare with ordinal ==.
        /// </summary>
        public bool Equals(BuildError other)
        {
            return ErrorSeverity == other.ErrorSeverity &&
                   Line == other.Line &&
                   Column == other.Column &&
                   DocumentName == other.DocumentName &&
                   ProjectPath == other.ProjectPath &&
                   Text == other.Text &&
                   ErrorCode == other.ErrorCode &&
                   BuildTool == other.BuildTool;
        }
    }
}
