namespace QuavaNex.VisualStudio.Common.Infrastructure.Example
{
    using System;
    using System.IO;
    using System.Threading.Tasks;
    using QuavaNex.VisualStudio.Common.Infrastructure.CommandLine;

    /// <summary>
    /// Prints the import names of a portable executable, then runs a command through the command prompt
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the example
        /// </summary>
        /// <param name="args">The portable executable's path and the command to run</param>
        public static async Task Main(string[] args)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(args[0])))
            {
                foreach (string importName in new PortableExecutableReader(reader).ImportNames)
                {
                    Console.WriteLine(importName);
                }
            }

            CommandPromptClient client = new CommandPromptClientFactory(() => new CommandPromptClient()).GetNew();
            CommandLineResult result = await client.RunAsync(new CommandPromptInfo(args[1]));
            Console.WriteLine("Exit code: {0}", result.ExitCode);
            Console.WriteLine("Activity: {0}", result.Activity);
            Console.WriteLine("Error: {0}", result.Error);
        }
    }
}
