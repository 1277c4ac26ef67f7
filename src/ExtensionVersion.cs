/*
 * Holds the extension's version number as a single string constant.
 */
namespace SyleTia
{
    internal static class ExtensionVersion
    {
        public const string AsString = "1.6.0.7";
    }
}
