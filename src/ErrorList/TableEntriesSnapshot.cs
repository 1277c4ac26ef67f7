/*
 * Presents a fixed copy of build errors to the error list table as rows and answers per-column
 * lookups by row index. The constructor copies the incoming sequence, so later additions to the
 * source do not affect an existing snapshot. The locale name is upper-cased once for use in help
 * queries.
 */
using Microsoft.VisualStudio.Shell.TableControl;
using Microsoft.VisualStudio.Shell.TableManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace SyleTia.ErrorList
{
    internal sealed class TableEntriesSnapshot : WpfTableEntriesSnapshotBase
    {
        private readonly IReadOnlyList<BuildError> errors;
        private readonly string localeName;

        internal TableEntriesSnapshot(IEnumerable<BuildError> errorsToCopy, string localeName)
        {
            this.errors = new List<BuildError>(errorsToCopy);
            this.localeName = localeName.ToUpperInvariant();
        }

        /// <summary>
        /// Every snapshot reports version 1, because updates reach sinks by replacing the whole
        /// snapshot through SinkManager.
        /// </summary>
        public override int VersionNumber => 1;

        public override int Count => this.errors.Count;

        public override bool TryGetValue(int index, string columnName, out object content)
        {
            content = null;

            // An out-of-range index, including any index on an empty snapshot, leaves content null
            // and returns false.
            if (index < 0 || index >= this.Count)
                return false;

            BuildError error = this.errors[index];

            switch (columnName)
            {
                // Every row reports its source as Build, whatever the entry.
                case StandardTableKeyNames.ErrorSource:
                    content = ErrorSource.Build;
                    return true;
                case StandardTableKeyNames.ErrorSeverity:
                    content = error.ErrorSeverity;
                    return true;
                case StandardTableKeyNames.DocumentName:
                    content = error.DocumentName;
                    return true;
                case StandardTableKeyNames.Line:
                    content = error.Line;
                    return true;
                case StandardTableKeyNames.Column:
                    content = error.Column;
                    return true;
                case StandardTableKeyNames.Text:
                    content = error.Text;
                    return true;
                case StandardTableKeyNames.ErrorCode:
                    content = error.ErrorCode;
                    return true;
                case StandardTableKeyNames.ProjectName:
                    content = error.ProjectName;
                    return true;
                case StandardTableColumnDefinitions.BuildTool:
                    content = error.BuildTool;
                    return true;
                case StandardTableKeyNames.HelpLink:
                    // The help query combines the upper-cased locale with this entry's error code.
                    content = $"https://msdn.microsoft.com/query/dev15.query?appId=Dev15IDEF1&l={localeName}&k=k({error.ErrorCode})&rd=true";
                    return true;
                // Unknown column names return false with content left null.
                default:
                    return false;
            }
        }

        /// <summary>
        /// No row offers expandable details.
        /// </summary>
        public override bool CanCreateDetailsContent(int index) { return false; }
        public override bool TryCreateDetailsStringContent(int index, out string content) { content = ""; return false; }
    }
}
