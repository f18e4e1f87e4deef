/*
 * The one exception type the client throws for a failed call to the Sensibo cloud. StatusCode
 * carries the HTTP status when the cloud answered, and is null for timeouts, network faults and
 * rejected commands.
 */
using System;
using System.Net;

namespace EvvoNia.Sensibo.Core
{
    /// <summary>Falha ao falar com a nuvem Sensibo.</summary>
    public sealed class SensiboApiException : Exception
    {
        public SensiboApiException(string message, HttpStatusCode? statusCode, Exception innerException)
            : base(message, innerException)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode? StatusCode { get; }
    }
}
