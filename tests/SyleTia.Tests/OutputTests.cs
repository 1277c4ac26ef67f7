/*
 * Checks the build pane's output processor against an in-memory text buffer that keeps every text
 * version and the edit that led to the next one. From that history, Pane rebuilds snapshots,
 * per-version change lists and tracking points for any version. Pane.Write and the processor's own
 * edits both go through Apply, which records the new version and raises Changed. The tests write
 * build output with task markers, then assert on the resulting text and on where ShowTaskOutput
 * puts the caret.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using VisualStudio.StandIn;
using Xunit;

namespace SyleTia.Tests
{
    public class OutputTests
    {
        /// <summary>
        /// The build pane's text buffer as the editor keeps it: each applied edit makes a snapshot
        /// of a new version, changes are given in the old text's positions and raise Changed once
        /// the edit is in (an edit made by a handler raises its own Changed after that handler),
        /// and an edit is applied once.
        /// </summary>
        private sealed class Pane
        {
            private readonly Fake buffer;
            /// <summary>
            /// texts[v] is the text of version v, starting from an empty version 0; the last entry
            /// is the current text.
            /// </summary>
            private readonly List<string> texts = new List<string> { "" };
            /// <summary>
            /// changes[v] is the sorted edit that turned version v into v + 1, so changes always
            /// holds one entry fewer than texts.
            /// </summary>
            private readonly List<List<(int Position, int Length, string Text)>> changes = new List<List<(int, int, string)>>();
            /// <summary>
            /// Holds Changed arguments not yet raised; it is non-empty only while Apply is raising
            /// them.
            /// </summary>
            private readonly Queue<TextContentChangedEventArgs> events = new Queue<TextContentChangedEventArgs>();
            public readonly IWpfTextView View;

            public Pane()
            {
                var textBuffer = Fake.Of<ITextBuffer>(out buffer);
                // Each call builds a new snapshot of the latest version, so one taken before an
                // edit keeps reading its own version.
                buffer.On("get_CurrentSnapshot", _ => Snapshot(texts.Count - 1)).On("CreateEdit", _ => Edit());
                var caret = Fake.Of<ITextCaret>(("MoveTo", args => { Caret = ((SnapshotPoint)args[0]).Position; return default(CaretPosition); }));
                View = Fake.Of<IWpfTextView>(("get_TextBuffer", _ => textBuffer), ("get_Caret", _ => caret), ("DisplayTextLineContainingBufferPosition", _ => null));
            }

            public string Text => texts.Last();

            /// <summary>
            /// Stays -1 until something calls MoveTo on the caret.
            /// </summary>
            public int Caret { get; private set; } = -1;

            /// <summary>
            /// One edit with the given inserts, in the current text's positions.
            /// </summary>
            public void Write(params (int Position, string Text)[] inserts) => Apply(inserts.Select(i => (i.Position, 0, i.Text)).ToList());

            private void Apply(List<(int Position, int Length, string Text)> edit)
            {
                // At one position, inserts come before a deletion, each in the order made.
                edit = edit.OrderBy(c => c.Position).ThenBy(c => c.Length).ToList();
                // Sorted neighbours overlap when one starts inside the one before: (2,3,"") then
                // (4,0,"x") throws because 4 < 5, while (2,0,"x") then (2,3,"") passes.
                if (edit.Zip(edit.Skip(1), (a, b) => b.Position < a.Position + a.Length).Any(overlap => overlap))
                    throw new InvalidOperationException("The edit's changes overlap.");

                var text = new System.Text.StringBuilder();
                int kept = 0;
                foreach (var (position, length, inserted) in edit)
                {
                    // Positions are in the old text, so no offset is needed: "abcd" with (1,0,"X")
                    // and (2,1,"") gives "a" + "X" + "b" + "" and then "d", which is "aXbd".
                    text.Append(Text, kept, position - kept).Append(inserted);
                    kept = position + length;
                }
                changes.Add(edit);
                // Text reads the old version until this Add, which is why the appends above copy
                // from it.
                texts.Add(text.Append(Text, kept, Text.Length - kept).ToString());
                events.Enqueue(new TextContentChangedEventArgs(Snapshot(texts.Count - 2), Snapshot(texts.Count - 1), EditOptions.None, null));
                // Only the outermost Apply raises events; an edit made inside a handler just
                // enqueues, and the loop raises it after the current handler returns, because
                // Dequeue runs only after Raise.
                if (events.Count == 1)
                    for (; events.Count > 0; events.Dequeue())
                        buffer.Raise("Changed", buffer.GetTransparentProxy(), events.Peek());
            }

            private ITextEdit Edit()
            {
                var edit = new List<(int, int, string)>();
                bool applied = false;
                // Insert and Delete record a change and return true, but they refuse once the edit
                // has been applied.
                Func<object[], object> Add(Func<object[], (int, int, string)> change) => args =>
                {
                    if (applied)
                        throw new InvalidOperationException("The edit was applied.");
                    edit.Add(change(args));
                    return true;
                };
                return Fake.Of<ITextEdit>(
                    ("Insert", Add(args => ((int)args[0], 0, (string)args[1]))),
                    ("Delete", Add(args => ((int)args[0], (int)args[1], ""))),
                    ("get_HasEffectiveChanges", _ => edit.Count > 0),
                    ("Apply", _ =>
                    {
                        if (applied)
                            throw new InvalidOperationException("The edit was applied.");
                        // Set before Apply, so a second Apply on the same edit throws even if it
                        // comes from a Changed handler.
                        applied = true;
                        Apply(edit);
                        return Snapshot(texts.Count - 1);
                    }),
                    ("Dispose", _ => null));
            }

            private ITextSnapshot Snapshot(int version)
            {
                int offset = 0;
                var normalized = new Changes();
                // The latest version has no following edit, so its Changes stays null.
                if (version < changes.Count)
                    foreach (var (position, length, text) in changes[version])
                    {
                        // Shifts each change by the growth of the earlier ones, into new-text
                        // positions: inserts (0,"ab") and (5,"c") get NewPositions 0 and 7.
                        int newPosition = position + offset;
                        normalized.Add(Fake.Of<ITextChange>(("get_NewPosition", _ => newPosition), ("get_NewText", _ => text)));
                        offset += text.Length - length;
                    }

                var textVersion = Fake.Of<ITextVersion>(("get_VersionNumber", _ => version), ("get_Changes", _ => version < changes.Count ? normalized : null));
                return Fake.Of<ITextSnapshot>(
                    ("get_Length", _ => texts[version].Length),
                    ("get_Version", _ => textVersion),
                    ("get_TextBuffer", _ => buffer.GetTransparentProxy()),
                    ("CreateTrackingPoint", args => Fake.Of<ITrackingPoint>(
                        ("GetPosition", at => Track((int)args[0], version, ((ITextSnapshot)at[0]).Version.VersionNumber)),
                        ("GetPoint", at => new SnapshotPoint((ITextSnapshot)at[0], Track((int)args[0], version, ((ITextSnapshot)at[0]).Version.VersionNumber))))));
            }

            /// <summary>
            /// A point that stays before text inserted where it stands (the tests read the other
            /// kind only in the version it was made in).
            /// </summary>
            private int Track(int position, int from, int to)
            {
                // Only changes starting before the point move it: a change ending at or before the
                // point shifts it by its net growth, and a deletion spanning it pulls it back to
                // the deletion's start. Position 5 becomes 7 after inserting "ab" at 2, and 3
                // after deleting 4 characters at 3.
                for (int version = from; version < to; version++)
                    position += changes[version].Where(c => c.Position < position)
                        .Sum(c => c.Position + c.Length <= position ? c.Text.Length - c.Length : c.Position - position);
                return position;
            }

            private sealed class Changes : List<ITextChange>, INormalizedTextChangeCollection
            {
                public bool IncludesLineChanges => false;
            }
        }

        /// <summary>
        /// The build pane's processor as the extension makes it, for an engine build.
        /// </summary>
        private static OutputProcessor BuildPaneProcessor(Pane pane)
        {
            // Reset(true) must run before output is written, as the extension does.
            var processor = new OutputProcessor(pane.View, OutputProcessor.ProcessingFlags.TrackTasks | OutputProcessor.ProcessingFlags.ParseErrors);
            processor.Reset(true);
            return processor;
        }

        [Fact]
        public void TaskMarkersAreStrippedAndTheTasksOutputIsShown()
        {
            var pane = new Pane();
            var processor = BuildPaneProcessor(pane);
            // The marker line is removed from the pane, and the output after it belongs to task
            // 2A.
            pane.Write((0, "1>Build started\r\n{{xgTaskID=2A}}\r\n1>ok\r\n"));
            Assert.Equal("1>Build started\r\n1>ok\r\n", pane.Text);
            Assert.True(processor.ShowTaskOutput(0x2A));
            // The caret lands at the first line of task 2A's output.
            Assert.Equal(pane.Text.IndexOf("1>ok"), pane.Caret);

            // One edit that adds output in two places.
            pane.Write((0, "{{xgTaskID=2B}}\r\n1>a\r\n"), (pane.Text.Length, "1>  {{xgTaskID=2C}}\r\n1>b\r\n"));
            // Both markers, including 2C after its "1>  " prefix, are stripped within the single
            // edit.
            Assert.Equal("1>a\r\n1>Build started\r\n1>ok\r\n1>b\r\n", pane.Text);
            Assert.True(processor.ShowTaskOutput(0x2C));
            Assert.Equal(pane.Text.IndexOf("1>b"), pane.Caret);
        }

        [Fact]
        public void OutputAfterASpeculativeTaskWaitsForIt()
        {
            var pane = new Pane();
            BuildPaneProcessor(pane);
            pane.Write((0, "1>a\r\n1>  {{xgSpeculativeTaskID=1F}}\r\n"));
            Assert.Equal("1>a\r\n", pane.Text);

            // Even after a regular task marker, "1>b" is held back and the text stays unchanged.
            pane.Write((pane.Text.Length, "{{xgTaskID=2A}}\r\n1>b\r\n"));
            Assert.Equal("1>a\r\n", pane.Text);
        }
    }
}
