namespace SyleTia
{
    /// <summary>
    /// Delegate defining the format used to push text to the VS output window.
    /// </summary>
    /// <param name="text">the specified text to write</param>
    public delegate void ConsoleWriteHandler(string text);
}
