/*
 * Binds one table data sink to the data source for the life of a subscription. Construction
 * registers it, Dispose unregisters it, and each update pushes a snapshot to the sink.
 */
using Microsoft.VisualStudio.Shell.TableManager;
using System;
using System.Linq;

namespace SyleTia.ErrorList
{
    internal sealed class SinkManager : IDisposable
    {
        private readonly SpeculativeDataSource speculativeDataSource;
        private readonly ITableDataSink sink;
        private TableEntriesSnapshot oldSnapshot;

        internal SinkManager(SpeculativeDataSource speculativeDataSource, ITableDataSink sink)
        {
            this.speculativeDataSource = speculativeDataSource;
            this.sink = sink;

            // Subscribe to data source
            this.speculativeDataSource.AddSinkManager(this);
        }

        public void Dispose()
        {
            // Unsubscribe from data source
            this.speculativeDataSource.RemoveSinkManager(this);
        }

        /// <summary>
        /// The first snapshot is added and later ones replace the one pushed before, so the sink
        /// holds at most one snapshot from this manager.
        /// </summary>
        internal void UpdateSink(TableEntriesSnapshot snapshot)
        {
            if (this.oldSnapshot == null)
            {
                this.sink.AddSnapshot(snapshot);
            }
            else
            {
                this.sink.ReplaceSnapshot(this.oldSnapshot, snapshot);
            }

            this.oldSnapshot = snapshot;
        }
    }
}
