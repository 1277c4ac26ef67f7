/*
 * Registers itself as a source for the standard errors table and fans each new error snapshot out
 * to every subscribed sink. Subscribe creates a SinkManager per sink, which adds itself to the
 * shared list, and disposing it removes it again. UpdateAllSinks pushes one snapshot to all
 * current managers under the same lock that guards adding and removing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell.TableControl;
using Microsoft.VisualStudio.Shell.TableManager;

namespace SyleTia.ErrorList
{
    internal sealed class SpeculativeDataSource : ITableDataSource
    {
        [Import]
        internal ITableManagerProvider tableManagerProvider { get; private set; }

        private readonly List<SinkManager> _managers = new List<SinkManager>();

        public SpeculativeDataSource(ICompositionService compositionService)
        {
            // Imports must be satisfied first, because tableManagerProvider is read on the next
            // line and stays unset until then.
            compositionService.SatisfyImportsOnce(this);

            ITableManager manager = this.tableManagerProvider.GetTableManager(StandardTables.ErrorsTable);
            // These column keys match those TableEntriesSnapshot answers for. HelpLink is also
            // answered there but is not listed here.
            manager.AddSource(this, StandardTableKeyNames.ErrorSource, StandardTableKeyNames.ErrorSeverity, StandardTableKeyNames.DocumentName, StandardTableKeyNames.Line, StandardTableKeyNames.Column, StandardTableKeyNames.Text,
                 StandardTableKeyNames.ErrorCode, StandardTableKeyNames.ProjectName, StandardTableColumnDefinitions.BuildTool);
        }

        public string DisplayName { get { return "RalleBex"; } }
        public string Identifier { get { return "{EEF20466-CB1B-4353-9DEF-DA1BE15ACAA3}"; } }
        public string SourceTypeIdentifier { get { return StandardTableDataSources.ErrorTableDataSource; } }

        public IDisposable Subscribe(ITableDataSink sink)
        {
            return new SinkManager(this, sink);
        }

        public void AddSinkManager(SinkManager manager)
        {
            lock (this._managers)
            {
                this._managers.Add(manager);
            }
        }

        public void RemoveSinkManager(SinkManager manager)
        {
            lock (this._managers)
            {
                this._managers.Remove(manager);
            }
        }

        public void UpdateAllSinks(TableEntriesSnapshot snapshot)
        {
            lock (this._managers)
            {
                foreach (SinkManager s in this._managers)
                {
                    s.UpdateSink(snapshot);
                }
            }
        }
    }
}
