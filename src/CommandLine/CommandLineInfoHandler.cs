namespace QuavaNex.VisualStudio.Common.Infrastructure.CommandLine
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Encapsulates command line information handling
    /// </summary>
    public class CommandLineInfoHandler
    {
        /// <summary>
        /// Applied on top of the inherited environment for every process this handler starts. An
        /// entry replaces any inherited variable with the same name.
        /// </summary>
        private readonly Dictionary<string, string> _environmentVariables;

        /// <summary>
        /// Gets the environment variables
        /// </summary>
        public IDictionary<string, string> EnvironmentVariables
        {
            get { return _environmentVariables; }
        }

        /// <summary>
        /// Initializes a new instance of the CommandLineInfoHandler class.
        /// </summary>
        public CommandLineInfoHandler()
            : this(new Dictionary<string, string>())
        {
        }

        /// <summary>
        /// Initializes a new instance of the CommandLineInfoHandler class.
        /// </summary>
        /// <param name="environmentVariables">The environment variables</param>
        public CommandLineInfoHandler(IDictionary<string, string> environmentVariables)
        {
            if (environmentVariables == null)
                throw new ArgumentNullException("environmentVariables");

            // Copied so that later changes to the caller's dictionary do not reach this handler.
            // Changes made through EnvironmentVariables still affect later runs.
            _environmentVariables = new Dictionary<string, string>(environmentVariables);
        }

        /// <summary>
        /// Runs a command line asynchronously.
        /// </summary>
        /// <param name="info">Command line information</param>
        /// <param name="cancellationToken">The cancellation token to cancel operation.</param>
        /// <returns> A task representing the command line asynchronous invocation.</returns>
        internal protected virtual Task<CommandLineResult> RunAsync(CommandLineInfo info, CancellationToken cancellationToken)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            // Runs on a thread-pool task. A failure to start the process faults the returned task
            // rather than throwing from this method.
            return Task.Factory.StartNew(() =>
            {
                using (Process process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo(info.FileName, info.Arguments)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };

                    foreach (KeyValuePair<string, string> keyValuePair in this.EnvironmentVariables)
                    {
                        // The indexer adds the variable or overwrites it, so duplicate names
                        // cannot occur.
                        process.StartInfo.EnvironmentVariables[keyValuePair.Key] = keyValuePair.Value;
                    }

                    process.Start();

                    // Both streams are drained before waiting. This keeps a child that fills its
                    // output or error pipe from blocking while this thread waits for it to exit.
                    Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
                    Task<string> errorTask = process.StandardError.ReadToEndAsync();

                    // Cancelling the token kills the process, which ends the wait below.
                    using (cancellationToken.Register(() => process.Kill()))
                    {
                        // Zero means wait without limit; any other value bounds the wait, and a
                        // process still running when it passes is killed.
                        if (info.TimeOutInMilliseconds == 0)
                        {
                            process.WaitForExit();
                        }
                        else if (!process.WaitForExit(info.TimeOutInMilliseconds))
                        {
                            process.Kill();
                            throw new TimeoutException("Process did not exit within the time-out.");
                        }
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // Result blocks until each stream reaches its end. Both are read before the
                    // using block disposes the process.
                    return new CommandLineResult(process.ExitCode)
                    {
                        Activity = outputTask.Result,
                        Error = errorTask.Result
                    };
                }
            }, cancellationToken);
        }
    }
}
