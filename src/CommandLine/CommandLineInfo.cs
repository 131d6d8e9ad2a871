namespace QuavaNex.VisualStudio.Common.Infrastructure.CommandLine
{
    using System;

    /// <summary>
    /// Command line information class
    /// </summary>
    public class CommandLineInfo
    {
        /// <summary>
        /// Must be non-null, as the constructor enforces. An empty string is not rejected here.
        /// </summary>
        private readonly string _fileName;
        private string _arguments;
        private int _timeOutInMilliseconds;

        /// <summary>
        /// Gets the file name
        /// </summary>
        public string FileName
        {
            get { return _fileName; }
        }

        /// <summary>
        /// Gets or sets the arguments
        /// </summary>
        public string Arguments
        {
            get { return _arguments; }
            set { _arguments = value; }
        }

        /// <summary>
        /// Gets or sets the time (in milliseconds) to wait for the process to exit.
        /// The default is zero, which will wait forever 
        /// </summary>
        public int TimeOutInMilliseconds
        {
            // Any nonzero value is passed to WaitForExit as it is. Only exactly zero selects the
            // unbounded wait.
            get { return _timeOutInMilliseconds; }
            set { _timeOutInMilliseconds = value; }
        }

        /// <summary>
        /// Initializes a new instance of the CommandLineInfo class
        /// </summary>
        /// <param name="fileName">The file name</param>
        public CommandLineInfo(string fileName)
        {
            if (fileName == null)
                throw new ArgumentNullException("fileName");

            // Arguments stays null until set, and TimeOutInMilliseconds stays zero.
            _fileName = fileName;
        }
    }
}
