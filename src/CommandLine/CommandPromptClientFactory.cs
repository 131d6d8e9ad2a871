namespace QuavaNex.VisualStudio.Common.Infrastructure.CommandLine
{
    using System;

    /// <summary>
    /// This client is used to get <see cref="CommandPromptClient"/> instances
    /// </summary>
    public class CommandPromptClientFactory
    {
        /// <summary>
        /// Called once on every GetNew call.
        /// </summary>
        private readonly Func<CommandPromptClient> _create;

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandPromptClientFactory"/> class
        /// </summary>
        /// <param name="func">A function for creating command prompt client instances</param>
        public CommandPromptClientFactory(Func<CommandPromptClient> func)
        {
            _create = func;
        }

        /// <summary>
        /// Gets a new instance of the command prompt client
        /// </summary>
        public CommandPromptClient GetNew()
        {
            // Whether each call returns a distinct instance depends only on the delegate given to
            // the constructor.
            return _create.Invoke();
        }
    }
}
