/*
 * Sends catalog data to a REST service. Contact and calendar CSV text is uploaded as files, and
 * appointment arrays are posted as JSON to add, update or delete endpoints. The constructor reads
 * the service Uri and customer key from settings, then prepares one RestSharp client with proxy
 * settings and an AuthClient that every later call shares. Each call builds its request through
 * CreatePccRequest, puts the customer key in the path, executes the request, and checks both the
 * response and its data before using it.
 */
using SettingsHelper;
using System;
using System.Text;
using System.Reflection;
using RestSharp;
using AzureCatalogSynchLib.HelperClasses;

namespace AzureCatalogSynchLib.APIClients
{
	public class EvrenixClient
	{
		private string _uri;
		private string _customerKey;
		private readonly Settings _settings;
		private readonly string _appVersion;
		private RestClient _restClient;
		private AuthClient _authClient;

		public EvrenixClient(Settings settings)
		{
			_settings = settings;
			_appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
			_uri = settings.EvrenixUri;
			_customerKey = settings.EvrenixCustomerKey;

			// Only the Uri is checked here; the customer key is not checked.
			if (String.IsNullOrEmpty(_uri))
			{
				throw new RestApiConnectorException("Error when setting up Evrenix REST service client: Uri is not set");
			}

			_restClient = new RestClient(_uri);
			ProxyHelper.ConfigureRestSharpProxy(_restClient, _settings);
			_authClient = new AuthClient(settings);
		}

		/// <summary>
		/// Returns the server's Result string; replace is sent as a query-string flag.
		/// </summary>
		public string SendContacts(string data, bool replace)
		{
			var request = CreatePccRequest("/{CustomerKey}/catalog/contacts/upload");
			request.AddUrlSegment("CustomerKey", _customerKey);
			request.AddParameter("replace", replace, ParameterType.QueryString);
			request.Method = Method.POST;
			AttachFile(request, "contacts.csv", data);

			var response = _restClient.Execute<ResponseData<string>>(request);
			ResponseHelpers.ValidateResponse(response);
			ResponseHelpers.ValidateResponseData(response.Data);

			// A response that passes validation but has an empty Result still counts as a failed
			// upload.
			if (String.IsNullOrEmpty(response.Data.Result))
			{
				throw new RestApiConnectorException("Failed to upload contacts: " + response?.Data.Message);
			}

			return response.Data.Result;
		}

		public string SendCalendars(string data, bool replace)
		{
			var request = CreatePccRequest("/{CustomerKey}/catalog/calendars/upload");
			request.AddUrlSegment("CustomerKey", _customerKey);
			request.AddParameter("replace", replace, ParameterType.QueryString);
			request.Method = Method.POST;
			AttachFile(request, "calendars.csv", data);

			var response = _restClient.Execute<ResponseData<string>>(request);
			ResponseHelpers.ValidateResponse(response);
			ResponseHelpers.ValidateResponseData(response.Data);

			if (String.IsNullOrEmpty(response.Data.Result))
			{
				throw new RestApiConnectorException("Failed to upload calendars: " + response?.Data?.Message);
			}

			return response.Data.Result;
		}

		public void AddAppointments(Appointment[] appointments)
		{
			ChangeAppointments(appointments, "add");
		}

		public void UpdateAppointments(Appointment[] appointments)
		{
			ChangeAppointments(appointments, "update");
		}

		public void DeleteAppointments(Appointment[] appointments)
		{
			ChangeAppointments(appointments, "delete");
		}

		/// <summary>
		/// The method text becomes the final path segment, so "add" targets
		/// /{CustomerKey}/catalog/calendars/add.
		/// </summary>
		private void ChangeAppointments(Appointment[] appointments, string method)
		{
			var data = new AppointmentRequestData
			{
				CustomerKey = _customerKey,
				Calendars = appointments
			};

			var request = CreatePccRequest($"/{{CustomerKey}}/catalog/calendars/{method}");
			request.AddUrlSegment("CustomerKey", _customerKey);
			request.Method = Method.POST;
			// The body is serialized as JSON because CreatePccRequest set RequestFormat to Json.
			request.AddBody(data);

			var response = _restClient.Execute<ResponseData>(request);
			ResponseHelpers.ValidateResponse(response);
			ResponseHelpers.ValidateResponseData(response.Data);
		}

		private static void AttachFile(IRestRequest request, string name, string data)
		{
			// Text is encoded with code page 1252, and null data uploads an empty file.
			byte[] bytes = Encoding.GetEncoding(1252).GetBytes(data ?? string.Empty);
			request.AddFile(name, bytes, name);
		}

		private RestRequest CreatePccRequest(string resource)
		{
			var request = new RestRequest(resource)
			{
				RequestFormat = DataFormat.Json
			};
			// The token is read from AuthClient each time a request is built, not once per client.
			request.AddHeader("Authorization", $"Bearer {_authClient.PccAccessToken}");
			request.AddHeader("User-Agent", $"AzureCatalogSync/{_appVersion}");
			return request;
		}
	}
}
