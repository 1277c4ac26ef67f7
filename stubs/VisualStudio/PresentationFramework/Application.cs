// Stand-in for WPF's System.Windows.Application and the theme attribute that the SDK's assemblies
// carry, and the element type that table entries name: there is no WPF application here.
using System.Windows.Threading;

namespace System.Windows
{
    public class Application : DispatcherObject
    {
        public static Application Current => null;
    }

    /// <summary>
    /// Named by the signatures of the SDK's table entries; no element is ever created here.
    /// </summary>
    public class FrameworkElement : DispatcherObject
    {
    }

    public enum ResourceDictionaryLocation
    {
        None,
        SourceAssembly,
        ExternalAssembly
    }

    /// <summary>
    /// Named by the SDK's assembly attributes; there are no themes here.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ThemeInfoAttribute : Attribute
    {
        public ThemeInfoAttribute(ResourceDictionaryLocation themeDictionaryLocation, ResourceDictionaryLocation genericDictionaryLocation)
        {
        }
    }
}
