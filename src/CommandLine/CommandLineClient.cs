namespace QuavaNex.VisualStudio.Common.Infrastructure.CommandLine
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Wrapper for running a command line process
    /// </summary>
    public class CommandLineClient
    {
        /// <summary>
        /// Every run is delegated to this handler, so its environment variables apply to all
        /// commands run through this client.
        /// </summary>
        private readonly CommandLineInfoHandler _handler;

        /// <summary>
        /// Initializes a new instance of the CommandLineClient class
        /// </summary>
        public CommandLineClient()
            : this(new CommandLineInfoHandler())
        {
        }

        /// <summary>
        /// Initializes a new instance of the CommandLineClient class
        /// </summary>
        /// <param name="handler">Command line handler</param>
        public CommandLineClient(CommandLineInfoHandler handler)
        {
            if (handler == null)
                throw new ArgumentNullException("handler");

            _handler = handler;
        }

        /// <summary>
        /// Runs a command line in a windowless process
        /// </summary>
        /// <param name="info">Command line information</param>
        /// <returns> A task representing the command line client invocation.</returns>
        public Task<CommandLineResult> RunAsync(CommandLineInfo info)
        {
            return RunAsync(info, CancellationToken.None);
        }

        /// <summary>
        /// Runs a command line in a windowless process with cancellation support.
        /// </summary>
        /// <param name="info">Command line information</param>
        /// <param name="cancellationToken">The cancellation token to cancel operation.</param>
        /// <returns> A task representing the command line client invocation.</returns>
        public Task<CommandLineResult> RunAsync(CommandLineInfo info, CancellationToken cancellationToken)
        {
            // Checked here so a null argument throws synchronously instead of surfacing later
            // through the returned task.
            if (info == null)
                throw new ArgumentNullException("info");

            return this._handler.RunAsync(info, cancellationToken);
        }
    }
}
