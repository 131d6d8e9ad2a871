namespace QuavaNex.VisualStudio.Common.Infrastructure.CommandLine
{
    using System;

    /// <summary>
    /// Command prompt information class
    /// </summary>
    public class CommandPromptInfo
    {
        /// <summary>
        /// Must be non-null, as the constructor enforces. An empty string is not rejected here.
        /// </summary>
        private readonly string _command;
        private int _timeOutInMilliseconds;

        /// <summary>
        /// Gets the command
        /// </summary>
        public string Command
        {
            get { return _command; }
        }

        /// <summary>
        /// Gets or sets the time (in milliseconds) to wait for the process to exit.
        /// The default is zero, which will wait forever 
        /// </summary>
        public int TimeOutInMilliseconds
        {
            // Copied unchanged into CommandLineInfo.TimeOutInMilliseconds by CommandPromptClient.
            get { return _timeOutInMilliseconds; }
            set { _timeOutInMilliseconds = value; }
        }

        /// <summary>
        /// Initializes a new instance of the CommandPromptInfo class
        /// </summary>
        /// <param name="command">The command</param>
        public CommandPromptInfo(string command)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            _command = command;
        }
    }
}
