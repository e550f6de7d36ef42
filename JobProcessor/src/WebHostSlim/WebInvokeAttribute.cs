/*
 * Marks a contract method with the HTTP method and URI template the host routes by, and records
 * whether the request and response formats were assigned.
 */
using System;

namespace ElteLix.PrintAgent.WebHostSlim
{
    public class WebInvokeAttribute : Attribute
    {
        private WebMessageFormat requestFormat;
        private WebMessageFormat responseFormat;
        public string Method { get; set; } // GET, HEAD, POST, PUT, DELETE
        public string UriTemplate { get; set; }

        /// <summary>
        /// Set to true on the first assignment, even when the value assigned equals the default, so
        /// readers can tell an explicit choice from the unset default.
        /// </summary>
        public bool IsRequestFormatSetExplicitly { get; private set; }
        public bool IsResponseFormatSetExplicitly { get; private set; }

        public WebMessageFormat RequestFormat
        {
            get
            {
                return requestFormat;
            }
            set
            {
                requestFormat = value;
                IsRequestFormatSetExplicitly = true;
            }
        }

        public WebMessageFormat ResponseFormat
        {
            get
            {
                return responseFormat;
            }
            set
            {
                responseFormat = value;
                IsResponseFormatSetExplicitly = true;
            }
        }
    }
}
