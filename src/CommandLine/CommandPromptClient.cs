namespace QuavaNex.VisualStudio.Common.Infrastructure.CommandLine
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Wrapper for running a command prompt
    /// </summary>
    public class CommandPromptClient
    {
        /// <summary>
        /// Every command goes through this client, so its handler's environment variables apply.
        /// </summary>
        private readonly CommandLineClient _commandLineClient;

        /// <summary>
        /// Initializes a new instance of the CommandPromptClient class
        /// </summary>
        public CommandPromptClient() : this(new CommandLineClient())
        {
        }

        /// <summary>
        /// Initializes a new instance of the CommandPromptClient class
        /// </summary>
        /// <param name="commandLineClient">The command line client</param>
        public CommandPromptClient(CommandLineClient commandLineClient)
        {
            if (commandLineClient == null)
                throw new ArgumentNullException("commandLineClient");

            _commandLineClient = commandLineClient;
        }

        /// <summary>
        /// Runs a command prompt in a windowless process
        /// </summary>
        /// <param name="command">Command to execute</param>
        /// <returns> A task representing the command prompt invocation.</returns>
        public Task<CommandLineResult> RunAsync(CommandPromptInfo command)
        {
            return RunAsync(command, CancellationToken.None);
        }

        /// <summary>
        /// Runs a command prompt in a windowless process
        /// </summary>
        /// <param name="info">Command prompt information</param>
        /// <param name="cancellationToken">The cancellation token to cancel operation.</param>
        /// <returns> A task representing the command prompt invocation.</returns>
        public Task<CommandLineResult> RunAsync(CommandPromptInfo info, CancellationToken cancellationToken)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            // The command text follows /c, so the shell runs it once and then exits. For example,
            // the command "dir" gives the arguments "/c dir".
            string fileName = "cmd.exe";
            // The command is inserted verbatim, with no quoting or escaping added.
            string arguments = string.Format("/c {0}", info.Command);

            // Only the command and the timeout carry over; zero still means an unbounded wait.
            CommandLineInfo commandLineInfo = new CommandLineInfo (fileName)
            {
                Arguments = arguments, 
                TimeOutInMilliseconds = info.TimeOutInMilliseconds
            };

            return _commandLineClient.RunAsync(commandLineInfo, cancellationToken);
        }
    }
}
