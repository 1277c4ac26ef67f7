namespace SyleTia
{
    /// <summary>
    /// Structure with command state data
    /// </summary>
    public struct CommandState
    {
        /// <summary>
        /// Command, state about which is given
        /// </summary>
        private readonly string command;

        /// <summary>
        /// Is command handled
        /// </summary>
        private readonly bool isHandled;

        /// <summary>
        /// Command, state about which is given
        /// </summary>
        public string Command => command;

        /// <summary>
        /// Is command handled
        /// </summary>
        public bool IsHandled => isHandled;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="command">Command, state about which is given</param>
        /// <param name="isHandled">Is command handled</param>
        public CommandState(string command, bool isHandled)
        {
            // Both fields are readonly and set only here. default(CommandState) has a null Command
            // and IsHandled false.
            this.command = command;
            this.isHandled = isHandled;
        }
    }
}
