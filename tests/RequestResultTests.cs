/*
 * Runs one theory over five status codes, builds a RequestResult for each and compares its
 * IsSuccess with the expected flag, so Created is checked to fail even though it is a 2xx code.
 */
namespace QuavaNex.VisualStudio.Common.Infrastructure.Tests
{
    using System.Net;
    using QuavaNex.VisualStudio.Common.Infrastructure.Services.HttpRequest;
    using Xunit;

    /// <summary>
    /// Tests of reading http responses
    /// </summary>
    public class RequestResultTests
    {
        /// <summary>
        /// Only OK, NoContent and Found succeed
        /// </summary>
        [Theory]
        [InlineData(HttpStatusCode.OK, true)]
        [InlineData(HttpStatusCode.NoContent, true)]
        [InlineData(HttpStatusCode.Found, true)]
        [InlineData(HttpStatusCode.Created, false)]
        [InlineData(HttpStatusCode.NotFound, false)]
        public void IsSuccessFollowsStatusCode(HttpStatusCode statusCode, bool isSuccess)
        {
            // Each case passes the same status text and body, so only the status code can change
            // IsSuccess.
            Assert.Equal(isSuccess, new RequestResult(statusCode, "status", "body").IsSuccess);
        }
    }
}
