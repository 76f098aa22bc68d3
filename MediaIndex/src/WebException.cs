/*
 * Exception carrying the HTTP status code a request handler should answer with.
 */
using System;
using System.Net;

namespace MediaIndex
{
    class WebException : Exception
    {
        public WebException(HttpStatusCode code)
        {
            StatusCode = code;
        }

        public HttpStatusCode StatusCode { get; set; }
    }
}
