namespace QuavaNex.VisualStudio.Common.Infrastructure.CommandLine
{
    /// <summary>
    /// Command line result class
    /// </summary>
    public class CommandLineResult
    {
        /// <summary>
        /// Fixed at construction; Activity and Error are filled in afterwards.
        /// </summary>
        private readonly int _exitCode;
        private string _activity;
        private string _error;

        /// <summary>
        /// Gets the exit code
        /// </summary>
        public int ExitCode
        {
            get { return _exitCode; }
        }

        /// <summary>
        /// Gets or sets the activity
        /// </summary>
        public string Activity
        {
            // Holds everything the process wrote to standard output.
            get { return _activity; }
            set { _activity = value; }
        }

        /// <summary>
        /// Gets or sets the error
        /// </summary>
        public string Error
        {
            // Holds everything the process wrote to standard error.
            get { return _error; }
            set { _error = value; }
        }

        /// <summary>
        /// Initializes a new instance of the CommandLineResult class
        /// </summary>
        /// <param name="exitCode">The exit code</param>
        public CommandLineResult(int exitCode)
        {
            _exitCode = exitCode;
        }
    }
}
