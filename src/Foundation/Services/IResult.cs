namespace QuavaNex.VisualStudio.Common.Foundation.Services
{
    /// <summary>
    /// The result of a service call
    /// </summary>
    public interface IResult
    {
        /// <summary>
        /// Checks if the result is successful or not
        /// </summary>
        bool IsSuccess { get; }
    }
}
