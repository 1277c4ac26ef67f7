/*
 * Serilog enrichers that add to each log event the process id, the thread id for any thread other
 * than managed thread 1, and a combined SourceContext.MemberName value.
 */
using Serilog.Core;
using Serilog.Events;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SyleTia.Utilities
{
    class ProcessIdInserter : ILogEventEnricher
    {
        /// <summary>
        /// Read once when the type is initialized; each event gets it as a string.
        /// </summary>
        private static readonly int Pid = Process.GetCurrentProcess().Id;

        public void Enrich(LogEvent le, ILogEventPropertyFactory c)
        {
            le.AddOrUpdateProperty(new LogEventProperty("ProcessId", new ScalarValue(Pid.ToString())));
        }
    }

    class ConditionalThreadId : ILogEventEnricher
    {
        public void Enrich(LogEvent le, ILogEventPropertyFactory c)
        {
            // Thread 1 gets no property, and other threads get text with a leading space, such as
            // " TID:7".
            if (Thread.CurrentThread.ManagedThreadId != 1)
            {
                var property = new LogEventProperty("ThreadId", new ScalarValue(string.Format(" TID:{0}", Thread.CurrentThread.ManagedThreadId)));
                le.AddOrUpdateProperty(property);
            }
        }
    }
    class SourceContextInserter : ILogEventEnricher
    {
        public void Enrich(LogEvent le, ILogEventPropertyFactory c)
        {
            // Runs when MemberName is missing or the template text is empty. It then sets
            // MemberName to SourceContext, or to "SourceContext.MemberName" when both exist, e.g.
            // "SyleTia.Pkg.Run".
            if (!le.Properties.TryGetValue(LoggerExtensions.MemberNameProperty, out var propertyValue)
                || string.IsNullOrEmpty(le.MessageTemplate.Text))
            {
                // Without a SourceContext the event is left unchanged.
                if (le.Properties.TryGetValue("SourceContext", out var sourceContext))
                {
                    // Append MemberName to SourceContext
                    using (var sw = new StringWriter())
                    {
                        // The "l" format renders strings without quotes, so the parts join as
                        // plain text.
                        sourceContext.Render(sw, "l");
                        if (propertyValue != null)
                        {
                            sw.Write('.');
                            propertyValue.Render(sw, "l");
                        }

                        le.AddOrUpdateProperty(new LogEventProperty(LoggerExtensions.MemberNameProperty, new ScalarValue(sw.ToString())));        // case sensitive
                    }
                }
            }
        }
    }
}
