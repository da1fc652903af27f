/*
 * Declares an Exception subclass whose constructors hand any message and inner exception unchanged
 * to the base Exception constructors.
 */
using System;

namespace AzureCatalogSynchLib.APIClients
{
    public class RestApiConnectorException : Exception
    {
        public RestApiConnectorException() {}
        public RestApiConnectorException(string message) : base(message) {}
        public RestApiConnectorException(string message, Exception innerException) : base(message, innerException) {}
    }
}
