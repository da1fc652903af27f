/*
 * Checks HTTP responses and decoded result objects and turns failures into exceptions with
 * readable messages. ValidateResponse works in two stages: transport failure first, then the
 * status code against a fixed list of accepted codes. ValidateResponseData checks the API's own
 * result code, and ValidateAzureResponse accepts only 200 OK. The first two throw
 * RestApiConnectorException and the third throws ApplicationException, so callers must catch
 * different types depending on which check they use.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using AzureCatalogSynchLib.APIClients;
using log4net;
using RestSharp;

namespace AzureCatalogSynchLib.HelperClasses
{
    /// <summary>
    /// Helpers for validating REST responses
    /// </summary>
    internal class ResponseHelpers
    {
        /// <summary>
        /// Validates a RestSharp response 
        /// </summary>
        /// <param name="response">A RestSharp resopnse object</param>
        public static void ValidateResponse(IRestResponse response)
        {
            if (response == null)
            {
                throw new RestApiConnectorException("Error when validating response: Response is NULL");
            }

            // ResponseStatus.Error means RestSharp got no usable HTTP exchange, such as a
            // connection failure, so the status code may be 0 and the cause is in the error
            // message and exception.
            if (response.ResponseStatus == ResponseStatus.Error)
            {
                var errorSb = new StringBuilder();
                errorSb.AppendLine("ERROR in response from Evrenix REST Service:");
                errorSb.AppendLine("--> Status code: ");
                errorSb.AppendLine(response.StatusCode.ToString());
                errorSb.AppendLine("--> Status description: ");
                errorSb.AppendLine(response.StatusDescription ?? "None");
                errorSb.AppendLine("--> Error message: ");
                errorSb.AppendLine(response.ErrorMessage ?? "None");
                errorSb.AppendLine("--> Error exception: ");
                errorSb.AppendLine(response.ErrorException?.ToString() ?? "None");
                errorSb.AppendLine("--> Content: ");
                errorSb.AppendLine(response.Content ?? "None");
                throw new RestApiConnectorException(errorSb.ToString());
            }
            
            // A completed request is then judged by its status code. A 404 passes the first check
            // but fails here, and so does any redirect, since only the codes in _okStates are
            // accepted.
            if (!_okStates.Contains(response.StatusCode))
            {
                var errorSb = new StringBuilder();
                errorSb.AppendLine("Response from Evrenix REST Service is not OK:");
                errorSb.AppendLine("--> Status code: ");
                errorSb.AppendLine(response.StatusCode.ToString());
                errorSb.AppendLine("--> Status description: ");
                errorSb.AppendLine(response.StatusDescription ?? "None");
                errorSb.AppendLine("--> Error message: ");
                errorSb.AppendLine(response.ErrorMessage ?? "None");
                errorSb.AppendLine("--> Error exception: ");
                errorSb.AppendLine(response.ErrorException?.ToString() ?? "None");
                errorSb.AppendLine("--> Content: ");
                errorSb.AppendLine(response.Content ?? "None");
                throw new RestApiConnectorException(errorSb.ToString());
            }
        }

        /// <summary>
        /// Validates a response data object
        /// </summary>
        /// <param name="data">The response data</param>
        /// <param name="message">An optional message to attach to the exception string</param>
        public static void ValidateResponseData(ResponseData data, string message = "")
        {
            // No data
            if (data == null)
            {
                throw new RestApiConnectorException("no data in response");
            }
            // Data in error
            if (data.Code != 0)
            {
                // With a message, the text is that message followed by the API text in
                // parentheses, e.g. "Upload failed" and "Invalid key" give "Upload failed(Invalid
                // key)"; with no message only the API text is used.
                throw new RestApiConnectorException((!string.IsNullOrEmpty(message) ? (message + "(" + data.Message + ")") : data.Message));
            }
        }

        /// <summary>
        /// Validates a response from Azure and throws if the status code is not OK
        /// </summary>
        /// <param name="requestString">The request description used in log and error messages</param>
        /// <param name="response">A RestSharp response object</param>
        /// <param name="logger">The logger to write to</param>
        public static void ValidateAzureResponse(string requestString, IRestResponse response, ILog logger)
        {
            // Only 200 OK passes. Every other code, including success codes such as 201 Created
            // and 204 NoContent, reaches the default branch or a named case and throws.
            bool error = false;
            string message = "";
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    logger.Debug(requestString + ": " + "OK!");
                    break;

                case HttpStatusCode.BadRequest:
                    message = "Received 400 BadRequest when calling " + requestString + " - Status: " + response.StatusDescription;
                    error = true;
                    break;

                case HttpStatusCode.Unauthorized:
                    message = "Received 401 Unauthorized when calling " + requestString + " - Status: " + response.StatusDescription;
                    error = true;
                    break;

                case HttpStatusCode.Forbidden:
                    message = "Received 403 Forbidden when calling " + requestString + " - Status: " + response.StatusDescription;
                    error = true;
                    break;

                case HttpStatusCode.NotFound:
                    message = "Received 404 NotFound when calling " + requestString + " - Status: " + response.StatusDescription;
                    error = true;
                    break;

                case HttpStatusCode.MethodNotAllowed:
                    message = "Received 405 MethodNotAllowed when calling " + requestString + " - Status: " + response.StatusDescription;
                    error = true;
                    break;

                case HttpStatusCode.Conflict:
                    message = "Received 409 Conflict when calling " + requestString + " - Status: " + response.StatusDescription;
                    error = true;
                    break;

                case HttpStatusCode.InternalServerError:
                    message = "Received 500 InternalServerError when calling " + requestString + " - Status: " + response.StatusDescription;
                    error = true;
                    break;

                case HttpStatusCode.ServiceUnavailable:
                    message = "Received 503 ServiceUnavailable when calling " + requestString + " - Status: " + response.StatusDescription;
                    error = true;
                    break;

                default:
                    // The code appears by its enum name, e.g. "Code: Created" for 201, rather than
                    // as a number.
                    message = "Error when calling " + requestString + " - Code: " + response.StatusCode + " - Status: " + response.StatusDescription;
                    error = true;
                    break;
            }

            if (error)
            {
                throw new ApplicationException(message);
            }
        }

        /// <summary>
        /// The codes that ValidateResponse accepts are 200 through 206 plus 100 Continue; any code
        /// not listed, including every 3xx code, is rejected.
        /// </summary>
        private static List<HttpStatusCode> _okStates = new List<HttpStatusCode>()
        {
            HttpStatusCode.Accepted,
            HttpStatusCode.Continue,
            HttpStatusCode.Created,
            HttpStatusCode.NoContent,
            HttpStatusCode.NonAuthoritativeInformation,
            HttpStatusCode.OK,
            HttpStatusCode.PartialContent,
            HttpStatusCode.ResetContent,
        };
    }
}
