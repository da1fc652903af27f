/*
 * Checks both ResponseHelpers validators: a ResponseData with an error code throws a
 * RestApiConnectorException that carries its message, and a Graph response with status 201 Created
 * throws an ApplicationException.
 */
using AzureCatalogSynchLib.APIClients;
using AzureCatalogSynchLib.HelperClasses;
using log4net;
using RestSharp;
using System;
using System.Net;
using Xunit;

namespace AzureCatalogSynchLib.Tests
{
    public class ResponseHelpersTests
    {
        [Fact]
        public void ResponseDataWithAnErrorCodeThrowsItsMessage()
        {
            var e = Assert.Throws<RestApiConnectorException>(() =>
                ResponseHelpers.ValidateResponseData(new ResponseData { Code = 4, Message = "No file uploaded" }));

            Assert.Equal("No file uploaded", e.Message);
        }

        [Fact]
        public void GraphResponseOtherThan200Throws()
        {
            // 201 is a success code, yet a status other than 200 is still refused.
            var response = new RestResponse { StatusCode = HttpStatusCode.Created };

            Assert.Throws<ApplicationException>(() =>
                ResponseHelpers.ValidateAzureResponse("users", response, LogManager.GetLogger(typeof(ResponseHelpersTests))));
        }
    }
}
