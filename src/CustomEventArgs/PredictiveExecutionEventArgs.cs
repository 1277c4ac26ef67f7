namespace SyleTia.CustomEventArgs
{
    /// <summary>
    /// Event arguments for event that is raised in order to print the output received from a Predictive Execution build task.
    /// </summary>
    internal class PredictiveExecutionEventArgs
    {
        /// <summary>
        /// Gets the printed text/useful breadcrumbs of a Predictive Execution logfile
        /// </summary>
        public string TextOutput { get; private set; }

        /// <summary>
        /// Gets the task ID that is the id of the Predictive Execution task
        /// </summary>
        public int TaskId { get; private set; }

        /// <summary>
        /// Tool and project file that produced the output, carried alongside the task text.
        /// </summary>
        public string BuildTool { get; private set; }
        public string ProjectFilename { get; private set; }
        public PredictiveExecutionEventArgs(int taskId, string textOutput, string buildTool, string projectFilename)
        {
            this.TaskId = taskId;
            this.TextOutput = textOutput;
            this.BuildTool = buildTool;
            this.ProjectFilename = projectFilename;
        }
    }
}
