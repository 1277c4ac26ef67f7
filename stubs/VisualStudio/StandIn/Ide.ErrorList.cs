// Part of the Visual Studio stand-in: the Error List's table, which keeps the sources that are
// added to it and shows each snapshot they push as rows.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Shell.TableControl;
using Microsoft.VisualStudio.Shell.TableManager;

namespace VisualStudio.StandIn
{
    public sealed partial class Ide
    {
        private readonly List<ITableDataSource> tableSources = new List<ITableDataSource>();
        private ITableManager backingErrorTable;

        /// <summary>
        /// The Error List as the user sees it: "severity file(line,column): code text".
        /// </summary>
        public List<string> ErrorListRows { get; } = new List<string>();

        private ITableManager errorTable => backingErrorTable ?? (backingErrorTable = Fake.Of<ITableManager>(("AddSource", a =>
        {
            var source = (ITableDataSource)a[0];
            tableSources.Add(source);
            source.Subscribe(Fake.Of<ITableDataSink>(
                ("AddSnapshot", s => Show((ITableEntriesSnapshot)s[0])),
                ("ReplaceSnapshot", s => Show((ITableEntriesSnapshot)s[1]))));
            return true;
        })));

        private object Show(ITableEntriesSnapshot snapshot)
        {
            ErrorListRows.Clear();
            for (int i = 0; i < snapshot.Count; i++)
            {
                object Column(string name) => snapshot.TryGetValue(i, name, out var value) ? value : null;
                ErrorListRows.Add($"{Column(StandardTableKeyNames.ErrorSeverity)} {Column(StandardTableKeyNames.DocumentName)}({Column(StandardTableKeyNames.Line)},{Column(StandardTableKeyNames.Column)}): {Column(StandardTableKeyNames.ErrorCode)} {Column(StandardTableKeyNames.Text)}");
            }

            Tell("error list: " + ErrorListRows.Count + " rows" + string.Concat(ErrorListRows.Select(r => Environment.NewLine + "  " + r)));
            return null;
        }
    }
}
