/*
 * Rewrites text appended to a build output editor buffer. It hides task id markers, remembers
 * where each task's output starts, and holds back text that follows a speculative task marker
 * until that task's output arrives through GlobalEvents. TextBuffer_Changed runs
 * ProcessUpcomingOutputChange for each outside change into one edit, and the versions of edits the
 * processor applies itself are recorded so their Changed events are skipped. Held-back text waits
 * in pendingLogsBuilder: while it is non-empty, new output goes behind it, and each completed task
 * (OnPredictiveCompleted) puts its output in place of its marker and flushes the ready prefix to
 * the end of the buffer. With TrackTasks, marker positions become tracking points that
 * ShowTaskOutput scrolls to, and nothing is processed until Reset is called with true.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SyleTia.CustomEventArgs;
using SyleTia.Hook;
using SyleTia.Utilities;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Serilog;
using Task = System.Threading.Tasks.Task;

namespace SyleTia
{
    /// <summary>
    /// Processes build output text shown in an editor view.
    /// </summary>
    /// 
    internal sealed class OutputProcessor
    {
        private static ILogger Log => Serilog.Log.ForContext<OutputProcessor>();

        /// <summary>
        /// Scrolls so the task's first output line is at the top and puts the caret there. Returns
        /// false if no point was recorded for the task.
        /// </summary>
        public bool ShowTaskOutput(int taskId)
        {
            if (!processingFlags.HasFlag(ProcessingFlags.TrackTasks))
            {
                throw new InvalidOperationException("This OutputProcessor doesn't track tasks");
            }

            if (taskPoints.TryGetValue(taskId, out var extendedTracking))
            {
                var p = extendedTracking.TrackingPoint.GetPoint(textBuffer.CurrentSnapshot);
                textView.DisplayTextLineContainingBufferPosition(p, 0, ViewRelativePosition.Top);
                textView.Caret.MoveTo(p);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Nothing is processed until Reset turns processOutput on. The IVsTextBuffer adapter is
        /// fetched only when both reflected members exist, because SetUserDefinedReadOnly needs it.
        /// </summary>
        public OutputProcessor(IWpfTextView textView, ProcessingFlags processingFlags)
        {
            GlobalEvents.PredictiveExecutionTaskCompleted += OnPredictiveCompleted;

            this.processingFlags = processingFlags;
            if (processingFlags.HasFlag(ProcessingFlags.TrackTasks))
            {
                taskPoints = new ConcurrentDictionary<int, ExtendedTrackingPoint>();
            }
            this.textView = textView;
            this.textBuffer = this.textView.TextBuffer;

            if (CanWriteToOutput)
            {
                vsTextBuffer = (IVsTextBuffer)NetHookHelper.TextDocDataGetBufferAdapterInfo.Invoke(null, new object[] { this.textBuffer });
            }

            textBuffer.Changed += TextBuffer_Changed;
        }

        /// <summary>
        /// Starts a new output session by clearing queued text, stored task outputs, tracked points
        /// and the error stop. PredictiveError is static, so clearing it affects every instance.
        /// Output is processed only when isRallebex is true, and consoleProxy, if given, receives
        /// each raw change.
        /// </summary>
        public void Reset(bool isRallebex, IConsoleProxy consoleProxy = null)
        {
            logsAreTerminatedByError = false;
            PredictiveError = null;
            editSnapshotsToIgnore.Clear();
            pendingLogsBuilder.Clear();
            predictiveTasksOutputs.Clear();
            if (processingFlags.HasFlag(ProcessingFlags.TrackTasks))
            {
                taskPoints.Clear();
            }

            processOutput = isRallebex;
            this.consoleProxy = consoleProxy;
        }

        private void SetUserDefinedReadOnly(bool isReadOnly)
        {
            NetHookHelper.TextDocDataSetUserDefinedReadOnlyInfo.Invoke(vsTextBuffer, new object[] { isReadOnly });
        }

        // EventHandler is executed in foreground thread
        private void OnPredictiveCompleted(object sender, PredictiveExecutionEventArgs e)
        {
            // A task whose output the error list reports as an error becomes the shared
            // PredictiveError. The output is stored by task id and the queue is flushed at once,
            // because the marker for this task may already be waiting in the queue.
            ThreadHelper.ThrowIfNotOnUIThread();

            if (processingFlags.HasFlag(ProcessingFlags.ParseErrors)
                && ErrorListService.Instance.ProcessToolOutput(e.TextOutput, e.BuildTool, e.ProjectFilename))
            {
                PredictiveError = e;
            }

            predictiveTasksOutputs[e.TaskId] = e;
            UpdateOutputWithNewPredictiveTasks();
        }
        /// <summary>
        /// Place of a marker in a piece of text. Index and Length cover the text to remove,
        /// ProjectId is -1 when there was no 'N&gt;' prefix, and IsEmpty marks a task with no
        /// output before the next marker.
        /// </summary>
        private class TaskMarker
        {
            public int Index { get; set; }
            public int Length { get; set; }
            public int TaskId { private set; get; }
            public int ProjectId { get; set; }
            public string Indentation { get; set; }
            public bool IsEmpty { get; set; }

            public TaskMarker(int index, int length, int taskId, bool isEmpty = false)
            {
                Index = index;
                Length = length;
                TaskId = taskId;
                ProjectId = -1;
                Indentation = "";
                IsEmpty = isEmpty;
            }
        }

        private readonly object buildstateProviderLock = new object();

        /// <summary>
        /// The Contains check avoids running the regex on text with no marker. The id is hex, so
        /// '{{xgSpeculativeTaskID=1f}}' gives task 31; an optional 'N&gt;' prefix and leading
        /// spaces are part of the match and become ProjectId and Indentation. Returns null if there
        /// is no marker or the id does not parse.
        /// </summary>
        private TaskMarker FirstXgSpeculativeTaskId(string text)
        {
            if (text.Contains(xgSpeculativeTaskIdPreCheckMarker))
            {
                Match m = xgSpeculativeTaskIdRegex.Match(text);
                if (m.Success && m.Groups["id"].Success)
                {
                    if (int.TryParse(m.Groups["id"].Value, NumberStyles.HexNumber, null, out int taskId))
                    {
                        TaskMarker tm = new TaskMarker(m.Index, m.Length, taskId);
                        if (m.Groups["projId"].Success && int.TryParse(m.Groups["projId"].Value, NumberStyles.Integer, null, out int projId))
                        {
                            tm.ProjectId = projId;
                        }

                        if (m.Groups["indent"].Success)
                        {
                            tm.Indentation = m.Groups["indent"].Value;
                        }
                        return tm;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The start of the text and each run of line breaks are replaced by the run's last break
        /// character plus the prefix, and CRLF is appended. With ProjectId 3, two spaces of
        /// indentation and text 'a', the result is '3&gt;  a' plus CRLF. Blank text gives an empty
        /// string with no line break.
        /// </summary>
        private string DecorateWithProjectId(string text, TaskMarker marker)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }
            if (marker.ProjectId == -1)
            {
                return Regex.Replace(text, @"(^|\r|\n)+", "$1" + marker.Indentation) + newLine;
            }
            else
            {
                // ${1} is used instead of $1 so a leading digit of the project id is not read as
                // part of the group number.
                return Regex.Replace(text, @"(^|\r|\n)+", string.Format(@"${{1}}{0}>{1}", marker.ProjectId, marker.Indentation)) + newLine;
            }

        }

        /// <summary>
        /// Succeeds with the stored output once the task has finished. Otherwise, if any task has
        /// set PredictiveError, it still succeeds with '...' and canceled set, so the queue can
        /// move past tasks that have no output.
        /// </summary>
        private bool TryGetPredictiveTaskText(int taskId, out string text, out bool canceled)
        {
            canceled = false;
            text = null;
            if (this.predictiveTasksOutputs.TryGetValue(taskId, out PredictiveExecutionEventArgs eventArgs) || PredictiveError != null)
            {
                text = eventArgs?.TextOutput ?? canceledTaskText;
                canceled = eventArgs == null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks the queue from the front and replaces each marker whose task text is available.
        /// readyLength is how much of the queue, counted from its start, may be written. It is the
        /// whole queue when every marker is replaced, and it ends after the last replaced text when
        /// a task is not ready or the error task is reached. It stays -1 if the first marker is not
        /// ready or nothing is queued.
        /// </summary>
        private List<TaskMarker> FillPendingSpeculativeLogs(out int readyLength)
        {
            List<TaskMarker> readyMarkers = new List<TaskMarker>();

            readyLength = -1;
            if (BlockingPredictiveOutput)
            {
                bool canSendLength = true;

                TaskMarker tm;
                bool previousTaskWasCanceled = false;
                while ((tm = FirstXgSpeculativeTaskId(pendingLogsBuilder.ToString())) != null)
                {
                    if (TryGetPredictiveTaskText(tm.TaskId, out string text, out bool taskCanceled))
                    {
                        pendingLogsBuilder.Remove(tm.Index, tm.Length);
                        string projectIdText = DecorateWithProjectId(text, tm);
                        // Two canceled tasks that sit directly next to each other show a single
                        // '...'.
                        if (previousTaskWasCanceled && taskCanceled && tm.Index == readyLength)
                        {
                            projectIdText = "";
                        }
                        pendingLogsBuilder.Insert(tm.Index, projectIdText);

                        readyLength = tm.Index + projectIdText.Length;
                        predictiveTasksOutputs.TryRemove(tm.TaskId, out _);
                        readyMarkers.Add(tm);
                        previousTaskWasCanceled = taskCanceled;
                        // Reaching the task that set PredictiveError stops the queue there, and
                        // later incoming output is then deleted.
                        if (PredictiveError?.TaskId == tm.TaskId)
                        {
                            logsAreTerminatedByError = true;
                            canSendLength = false;
                            break;
                        }
                    }
                    else
                    {
                        canSendLength = false;
                        break;
                    }
                }

                readyLength = canSendLength ? pendingLogsBuilder.Length : readyLength;
            }
            return readyMarkers;
        }

        private List<TaskMarker> WritePendingSpeculativeLogs(ITextEdit textEdit, int position)
        {
            // The ready prefix leaves the queue only if the insert succeeds. The returned markers'
            // Index values are relative to position.
            List<TaskMarker> readyMarkers = FillPendingSpeculativeLogs(out int readyLength);

            if (readyLength != -1)
            {
                string readyText = pendingLogsBuilder.ToString(0, readyLength);
                if (textEdit.Insert(position, readyText))
                {
                    pendingLogsBuilder.Remove(0, readyLength);
                }
            }

            return readyMarkers;
        }

        /// <summary>
        /// Finds the next '{{xgTaskID=HEX}}' line at or after offset; the id must be uppercase hex,
        /// so 1F is task 31. The marker is widened back to the start of its line when the text
        /// before it on that line is blank or only an 'N&gt;' prefix. For example, in 'a\r\n5&gt;
        /// {{xgTaskID=1F}}\r\nb' the marker starts at 3, and removing it leaves 'a\r\nb'.
        /// </summary>
        private TaskMarker FirstXgTaskId(string text, int offset)
        {
            Match m = xgTaskIdRegex.Match(text, offset);
            if (!m.Success)
            {
                return null;
            }
            else
            {
                int taskId = Convert.ToInt32(m.Groups["id"].Value, 16);
                int index = m.Index;
                int length = m.Length;

                // delete the empty line above the marker

                // find the end of the line with the task id tag...
                int previousNewLinePos = text.LastIndexOf(newLine, index, index, StringComparison.Ordinal);
                // ...if found, remove the length of new line sequence...
                if (previousNewLinePos != -1)
                {
                    previousNewLinePos += newLine.Length;
                }
                else
                { // ...else get from the start of parsed text
                    previousNewLinePos = offset;
                }
                // if the there is 'empty'(except new line) text above the task id tag, remove it too
                if (previousNewLinePos != index)
                {
                    string textBeforeMarker = text.Substring(previousNewLinePos, index - previousNewLinePos);
                    if (string.IsNullOrWhiteSpace(textBeforeMarker)
                        || projectIdPrefix.IsMatch(textBeforeMarker))
                    {
                        length += textBeforeMarker.Length;
                        index = previousNewLinePos;
                    }
                }

                return new TaskMarker(index, length, taskId);
            }
        }

        /// <summary>
        /// Strips every task marker. Each marker's Index is where that task's output starts in the
        /// stripped text. strippedText is null when no marker was found, meaning the text is
        /// unchanged.
        /// </summary>
        private Tuple<IEnumerable<TaskMarker>, string> ProcessXgTaskIdText(string text)
        {
            List<TaskMarker> markers = new List<TaskMarker>();

            string strippedText = null;
            if (text.Contains(xgTaskIdPrefix))
            {
                TaskMarker xgTaskId;
                TaskMarker previous = null;
                int offset = 0;

                while ((xgTaskId = FirstXgTaskId(text, offset)) != null)
                {
                    // delete xgTaskID marker tag - stored in editor text but should be invisible to the user
                    text = text.Remove(xgTaskId.Index, xgTaskId.Length);
                    // The search resumes where the marker was removed, so the next marker's Index
                    // is already a position in the stripped text.
                    offset = xgTaskId.Index;
                    strippedText = text;

                    // previous TaskMarker is finalized - we know where it ends
                    if (previous != null)
                    {
                        // if the previous marker was empty, get that information out
                        if (xgTaskId.Index == previous.Index)
                        {
                            previous.IsEmpty = true;
                        }

                        // Markers with task id 0 are removed from the text but not returned.
                        if (previous.TaskId != 0)
                        {
                            markers.Add(previous);
                        }
                    }

                    previous = xgTaskId;
                }

                // last TaskMarker is finalized - add it if it's needed
                if (previous != null && previous.TaskId != 0)
                {
                    markers.Add(previous);
                }
            }
            return Tuple.Create<IEnumerable<TaskMarker>, string>(markers, strippedText);
        }

        /// <summary>
        /// offset is the buffer position that the markers' Index values are relative to. A task
        /// keeps the first point recorded for it, except that an empty task's point is replaced
        /// once a non-empty marker for that task arrives.
        /// </summary>
        private void PopulateTaskPoints(IEnumerable<TaskMarker> markers, int offset)
        {
            if (processingFlags.HasFlag(ProcessingFlags.TrackTasks) && markers != null)
            {
                foreach (TaskMarker tm in markers)
                {
                    if (taskPoints.TryGetValue(tm.TaskId, out var extendedTracking))
                    {
                        if (!tm.IsEmpty && extendedTracking.IsEmpty)
                        {
                            // the tracking point was previously empty so try to update it
                            taskPoints.TryUpdate(tm.TaskId,
                                                 new ExtendedTrackingPoint(
                                                    textBuffer.CurrentSnapshot.CreateTrackingPoint(
                                                        offset + tm.Index,
                                                        PointTrackingMode.Positive)), extendedTracking);
                        }
                    }
                    else
                    {
                        taskPoints.TryAdd(tm.TaskId,
                                          new ExtendedTrackingPoint(
                                              textBuffer.CurrentSnapshot.CreateTrackingPoint(
                                                  offset + tm.Index,
                                                  PointTrackingMode.Positive),
                                              tm.IsEmpty));
                    }
                }
            }
        }

        /// <summary>
        /// Runs after a task completes. The ready part of the queue is appended at the end of the
        /// buffer while the view's read-only flag is lifted, and tracking points are set relative
        /// to the old end. Does nothing unless both reflected members exist and processing is on;
        /// failures are logged.
        /// </summary>
        private void UpdateOutputWithNewPredictiveTasks()
        {
            if (CanWriteToOutput)
            {
                if (processOutput)
                {
                    try
                    {
                        SetUserDefinedReadOnly(false);

                        var initialSnapshot = textBuffer.CurrentSnapshot;

                        // Try to pickup done tasks outputs
                        using (var textEdit = initialSnapshot.TextBuffer.CreateEdit())
                        {
                            List<TaskMarker> markers = WritePendingSpeculativeLogs(textEdit, initialSnapshot.Length);
                            ApplyIfChanged(textEdit);
                            PopulateTaskPoints(markers, initialSnapshot.Length);
                        }

                        SetUserDefinedReadOnly(true);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "");
                    }
                }
            }
        }

        /// <summary>
        /// Records the version of each applied edit so TextBuffer_Changed skips the Changed event
        /// it causes; without this, the processor would process its own inserted text again.
        /// </summary>
        private ITextSnapshot ApplyIfChanged(ITextEdit textEdit)
        {
            ITextSnapshot ret = null;
            if (textEdit.HasEffectiveChanges)
            {
                ret = textEdit.Apply();
                editSnapshotsToIgnore.Add(ret.Version.VersionNumber);
            }
            return ret;
        }

        private void TextBuffer_Changed(object sender, TextContentChangedEventArgs e)
        {
            var changedSnapshot = e.After;

            // Changes are ignored while processing is off; a recorded version is removed as it is
            // skipped.
            if (!processOutput
                || editSnapshotsToIgnore.Remove(changedSnapshot.Version.VersionNumber))
            {
                return;
            }

            try
            {
                using (var newEdit = changedSnapshot.TextBuffer.CreateEdit())
                {
                    // An edit is applied once, so every change is added to it first; the task
                    // positions are then tracked into the edited text.
                    var changeMarkers = new List<Tuple<IEnumerable<TaskMarker>, ITrackingPoint>>();
                    foreach (var change in e.Changes)
                    {
                        consoleProxy?.Write(change.NewText);

                        IEnumerable<TaskMarker> markers = ProcessUpcomingOutputChange(newEdit, change.NewText, change.NewPosition);

                        // A negative tracking point at the change start stays before inserted
                        // text, so after the edit it gives where this change's text, which is the
                        // base of its markers' Index, now begins.
                        changeMarkers.Add(Tuple.Create(markers, changedSnapshot.CreateTrackingPoint(change.NewPosition, PointTrackingMode.Negative)));
                    }

                    ApplyIfChanged(newEdit);

                    foreach (var changeMarker in changeMarkers)
                        PopulateTaskPoints(changeMarker.Item1, changeMarker.Item2.GetPosition(textBuffer.CurrentSnapshot));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "");
            }
        }

        /// <summary>
        /// Returns markers relative to textPosition, or null for empty text. After an error stop,
        /// all new text is deleted. Otherwise part of the text may be queued, the ready queue
        /// prefix is written right after the part that stays, and that part is stripped of task
        /// markers.
        /// </summary>
        private IEnumerable<TaskMarker> ProcessUpcomingOutputChange(ITextEdit edit, string text, int textPosition)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            if (logsAreTerminatedByError)
            {
                edit.Delete(textPosition, text.Length);
                return null;
            }

            // Queued text is already deleted from the view; text keeps only the part that stays,
            // and ready queued text is written after it.
            if (BlockingPredictiveOutput)
            {
                pendingLogsBuilder.Append(text);
                edit.Delete(textPosition, text.Length);
                text = string.Empty;
            }
            else
            {
                TaskMarker tm = FirstXgSpeculativeTaskId(text);
                if (tm != null)
                {
                    pendingLogsBuilder.Append(text.Substring(tm.Index));
                    edit.Delete(textPosition + tm.Index, text.Length - tm.Index);
                    text = text.Substring(0, tm.Index);
                }
            }

            List<TaskMarker> markers = WritePendingSpeculativeLogs(edit, textPosition + text.Length);

            (IEnumerable<TaskMarker> normalTaskMarkers, string strippedText) = ProcessXgTaskIdText(text);

            // The ready text follows the shown text, stripped of its markers.
            foreach (TaskMarker readyMarker in markers)
            {
                // Shifting the ready markers past the stripped text puts both marker lists on the
                // same base.
                readyMarker.Index += (strippedText ?? text).Length;
            }

            if (strippedText != null)
            {
                edit.Delete(textPosition, text.Length);
                edit.Insert(textPosition, strippedText);
            }

            markers.AddRange(normalTaskMarkers);

            return markers;
        }

        [Flags]
        public enum ProcessingFlags
        {
            None = 0,
            TrackTasks = 1,
            ParseErrors = 2
        }

        private class ExtendedTrackingPoint
        {
            public ITrackingPoint TrackingPoint { get; set; }
            public bool IsEmpty { get; set; }

            public ExtendedTrackingPoint(ITrackingPoint trackingPoint, bool isEmpty = false)
            {
                TrackingPoint = trackingPoint;
                IsEmpty = isEmpty;
            }
        }

        private static readonly string newLine = "\r\n";
        private static readonly string canceledTaskText = "...";
        private static readonly string xgTaskIdPrefix = "{{xgTaskID=";
        private static readonly Regex xgTaskIdRegex = new Regex(@"\{\{xgTaskID=(?<id>[0-9A-F]+)\}\}\r\n");

        private static readonly string xgSpeculativeTaskIdPreCheckMarker = "{{xgSpeculativeTaskID=";
        private static readonly Regex xgSpeculativeTaskIdRegex = new Regex(@"(?:(?<projId>\d+)>)?(?<indent> *)(?:\{\{xgSpeculativeTaskID=(?<id>[0-9a-fA-F]+)\}\}\s*)");
        private static readonly Regex projectIdPrefix = new Regex(@"^\d+>\s*$");

        /// <summary>
        /// Shared by every instance. Interlocked reads and writes keep access atomic across
        /// threads.
        /// </summary>
        private static PredictiveExecutionEventArgs PredictiveError
        {
            get => Interlocked.CompareExchange(ref predictiveError, null, null);
            set => Interlocked.Exchange(ref predictiveError, value);
        }

        /// <summary>
        /// While anything is queued, all new output goes behind it so its order is kept.
        /// </summary>
        private bool BlockingPredictiveOutput => pendingLogsBuilder.Length != 0;
        private bool CanWriteToOutput =>
            NetHookHelper.TextDocDataGetBufferAdapterInfo != null && NetHookHelper.TextDocDataSetUserDefinedReadOnlyInfo != null;

        private readonly IWpfTextView textView;
        private readonly ITextBuffer textBuffer;
        private readonly IVsTextBuffer vsTextBuffer;

        private readonly ProcessingFlags processingFlags;
        /// <summary>
        /// Created only with TrackTasks; every use checks that flag first.
        /// </summary>
        private readonly ConcurrentDictionary<int, ExtendedTrackingPoint> taskPoints;

        private bool processOutput = false;
        private bool logsAreTerminatedByError = false;

        static private PredictiveExecutionEventArgs predictiveError = null;
        private ConcurrentDictionary<int, PredictiveExecutionEventArgs> predictiveTasksOutputs = new ConcurrentDictionary<int, PredictiveExecutionEventArgs>();

        private StringBuilder pendingLogsBuilder = new StringBuilder();
        /// <summary>
        /// Versions of snapshots produced by this processor's own edits.
        /// </summary>
        private HashSet<int> editSnapshotsToIgnore = new HashSet<int>();
        private IConsoleProxy consoleProxy;
    }

}
