/*
 * Acts as a minimal MSBuild build engine that captures errors and warnings logged by a task into a
 * caller-owned list of BuildError entries. Each entry is stamped with the tool, project name and
 * project path fixed at construction. Message and custom events are dropped, nested project builds
 * are refused, and the task-node location properties report empty defaults.
 */
using Microsoft.Build.Framework;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections;
using System.Collections.Generic;

namespace SyleTia.ErrorList
{
    internal sealed class ListErrorsEngine : IBuildEngine
    {
        /// <summary>
        /// The caller owns this list, and this class only appends to it, so entries from several
        /// engines sharing the list accumulate together.
        /// </summary>
        private readonly List<BuildError> outputList;
        private readonly string buildTool;
        private readonly string projectName;
        private readonly string projectPath;

        public ListErrorsEngine(
            List<BuildError> outputList,
            string buildTool,
            string projectName,
            string projectPath)
        {
            this.outputList = outputList;
            this.buildTool = buildTool;
            this.projectName = projectName;
            this.projectPath = projectPath;
        }

        public void LogErrorEvent(BuildErrorEventArgs eventArgs)
        {
            this.AddError(__VSERRORCATEGORY.EC_ERROR,
                          eventArgs.File,
                          eventArgs.LineNumber,
                          eventArgs.ColumnNumber,
                          eventArgs.Message,
                          eventArgs.Code);
        }

        public void LogWarningEvent(BuildWarningEventArgs eventArgs)
        {
            this.AddError(__VSERRORCATEGORY.EC_WARNING,
                          eventArgs.File,
                          eventArgs.LineNumber,
                          eventArgs.ColumnNumber,
                          eventArgs.Message,
                          eventArgs.Code);
        }

        public bool ContinueOnError { get { return false; } }
        public int LineNumberOfTaskNode { get { return 0; } }
        public int ColumnNumberOfTaskNode { get { return 0; } }
        public string ProjectFileOfTaskNode { get { return String.Empty; } }

        public bool BuildProjectFile(
            string projectFileName,
            string[] targetNames,
            IDictionary globalProperties,
            IDictionary targetOutputs)
        {
            // Returning false reports any requested nested project build as failed.
            return false;
        }

        public void LogCustomEvent(CustomBuildEventArgs eventArgs) { }
        public void LogMessageEvent(BuildMessageEventArgs eventArgs) { }

        private void AddError(__VSERRORCATEGORY errorSeverity,
                              string documentName,
                              int line,
                              int column,
                              string text,
                              string errorCode)
        {
            this.outputList.Add(new BuildError(
                errorSeverity,
                documentName,
                line > 0 ? line - 1 : 0,
                column > 0 ? column - 1 : 0,
                text,
                errorCode,
                this.buildTool,
                this.projectName,
                this.projectPath));
        }
    }
}
