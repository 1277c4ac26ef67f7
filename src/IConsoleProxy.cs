/*
 * Defines a single method for sending text to an output target.
 */
using SyleTia.BuildCommon;

namespace SyleTia
{
    internal interface IConsoleProxy
    {
        void Write(string text);
    }
}
