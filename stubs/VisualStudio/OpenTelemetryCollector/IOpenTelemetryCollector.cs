// Stand-in for the collector type that MSBuild's telemetry manager keeps in a field; no telemetry
// is collected here.
namespace Microsoft.VisualStudio.OpenTelemetry.Collector.Interfaces
{
    public interface IOpenTelemetryCollector
    {
    }
}
