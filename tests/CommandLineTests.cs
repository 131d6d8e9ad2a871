namespace QuavaNex.VisualStudio.Common.Infrastructure.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using QuavaNex.VisualStudio.Common.Infrastructure.CommandLine;
    using Xunit;

    /// <summary>
    /// Tests of running command lines and command prompts
    /// </summary>
    public class CommandLineTests
    {
        /// <summary>
        /// A run gives the exit code, standard output and standard error of the process
        /// </summary>
        [Fact]
        public async Task RunAsyncReturnsExitCodeActivityAndError()
        {
            CommandLineInfo info = new CommandLineInfo("/bin/sh") { Arguments = "-c \"echo one; echo two 1>&2; exit 3\"" };

            CommandLineResult result = await new CommandLineClient().RunAsync(info);

            Assert.Equal(3, result.ExitCode);
            Assert.Equal("one\n", result.Activity);
            Assert.Equal("two\n", result.Error);
        }

        /// <summary>
        /// The handler's own copy of the variables reaches the process
        /// </summary>
        [Fact]
        public async Task EnvironmentVariablesReachTheProcess()
        {
            Dictionary<string, string> variables = new Dictionary<string, string> { { "FIRST", "one" } };
            CommandLineInfoHandler handler = new CommandLineInfoHandler(variables);
            variables["FIRST"] = "changed";
            handler.EnvironmentVariables["SECOND"] = "two";
            CommandLineInfo info = new CommandLineInfo("/bin/sh") { Arguments = "-c \"echo $FIRST $SECOND\"" };

            CommandLineResult result = await new CommandLineClient(handler).RunAsync(info);

            Assert.Equal("one two\n", result.Activity);
        }

        /// <summary>
        /// A process that outlasts the time-out is killed and the run times out
        /// </summary>
        [Fact]
        public async Task RunAsyncKillsProcessWhenTimeOutPasses()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            CommandLineInfo info = new CommandLineInfo("/bin/sh") { Arguments = "-c \"sleep 1; echo done > " + path + "\"", TimeOutInMilliseconds = 100 };

            await Assert.ThrowsAsync<TimeoutException>(() => new CommandLineClient().RunAsync(info));
            await Task.Delay(1500);

            Assert.False(File.Exists(path));
        }

        /// <summary>
        /// A client from the factory runs its command through the command prompt
        /// </summary>
        [Fact]
        public async Task FactoryClientRunsCommandThroughCommandPrompt()
        {
            CommandPromptClient client = new CommandPromptClientFactory(() => new CommandPromptClient()).GetNew();

            CommandLineResult result = await client.RunAsync(new CommandPromptInfo("echo one && echo two 1>&2 && exit 4"));

            Assert.Equal(4, result.ExitCode);
            Assert.Equal("one\n", result.Activity);
            Assert.Equal("two\n", result.Error);
        }

        /// <summary>
        /// Cancelling the token ends a running command and cancels its task
        /// </summary>
        [Fact]
        public async Task CancellingTheTokenEndsTheRun()
        {
            CancellationTokenSource source = new CancellationTokenSource(300);
            Stopwatch stopwatch = Stopwatch.StartNew();

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new CommandPromptClient().RunAsync(new CommandPromptInfo("sleep 20"), source.Token));

            Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(10));
        }
    }
}
