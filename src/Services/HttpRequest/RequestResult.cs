namespace QuavaNex.VisualStudio.Common.Infrastructure.Services.HttpRequest
{
    using System;
    using System.Net;
    using QuavaNex.VisualStudio.Common.Foundation.Services;

    /// <summary>
    /// Helper for reading http responses
    /// </summary>
    public class RequestResult : IResult
    {
        /// <summary>
        /// Fixed at construction; IsSuccess is derived from it alone.
        /// </summary>
        private readonly HttpStatusCode _statusCode;
        private readonly string _statusDescription;
        private readonly string _response;

        /// <summary>
        /// Initializes a new instance of the RequestResult class.
        /// </summary>
        /// <param name="statusCode">The status code</param>
        /// <param name="statusDescription">The status description</param>
        public RequestResult(HttpStatusCode statusCode, string statusDescription)
            : this(statusCode, statusDescription, string.Empty)
        {
        }

        /// <summary>
        /// Initializes a new instance of the RequestResult class.
        /// </summary>
        /// <param name="statusCode">The status code</param>
        /// <param name="statusDescription">The status description</param>
        /// <param name="response">The response</param>
        public RequestResult(HttpStatusCode statusCode, string statusDescription, string response)
        {
            // Both strings are required to be non-null so that callers can read them without null
            // checks.
            if (statusDescription == null)
                throw new ArgumentNullException("statusDescription");

            if (response == null)
                throw new ArgumentNullException("response");

            _statusCode = statusCode;
            _statusDescription = statusDescription;
            _response = response;
        }

        /// <summary>
        /// Gets the status code
        /// </summary>
        public HttpStatusCode StatusCode
        {
            get { return _statusCode; }
        }

        /// <summary>
        /// Gets the response
        /// </summary>
        public string Response
        {
            get { return _response; }
        }

        /// <summary>
        /// Checks if the result is successful or not
        /// </summary>
        public bool IsSuccess
        {
            get
            {
                // Only 200 OK, 204 NoContent and 302 Found count as success. Every other code is a
                // failure, including 201 Created and 301 MovedPermanently.
                switch (_statusCode)
                {
                    case HttpStatusCode.OK:
                    case HttpStatusCode.NoContent:
                    case HttpStatusCode.Found:
                        return true;
                    default:
                        return false;
                }
            }
        }
    }
}
