namespace SyleTia.Hook
{
    /// <summary>
    /// Values are implicit (Yield = 0, Reacquire = 1, None = 2), so inserting a member shifts the
    /// later ones.
    /// </summary>
    internal enum YieldAction : byte
    {
        /// <summary>
        /// Yield - The parent build must be yielded and the requesting node must be yielded too
        /// </summary>
        Yield,

        /// <summary>
        /// Reacquire - The requesting node will be told to reacquire the Scheduler lock
        /// </summary>
        Reacquire,

        /// <summary>
        /// None - No new actions
        /// </summary>
        None
    }
}
