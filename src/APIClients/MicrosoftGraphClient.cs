using log4net;
using Newtonsoft.Json;
using SettingsHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using AzureCatalogSynchLib.HelperClasses;
using AzureCatalogSynchLib.Models;

namespace AzureCatalogSynchLib.APIClients
{
	/// <summary>
	/// Provides communication with the Microsoft Graph API.
	/// </summary>
	public class MicrosoftGraphClient
	{
		private static readonly ILog _log = LogManager.GetLogger(typeof(MicrosoftGraphClient));

		private bool ConsistencyLevelHeader;
		private readonly Settings _settings;
		private readonly AuthClient _authClient;
		private List<string> Fields;
		private string WinGraphUrl = "https://graph.microsoft.com";
		private string GraphVersion = "v1.0";
		private int DaysToFetch = 28;
		private List<dynamic> users = new List<dynamic>();
		private Dictionary<string, string> deltaLinks = new Dictionary<string, string>();
		private Dictionary<string, string> eventMemory = new Dictionary<string, string>();

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="settings">Synchronization client settings.</param>
		public MicrosoftGraphClient(Settings settings)
		{
			_settings = settings;
			// The v1.0 version is forced whenever the configured URL points at the older
			// graph.windows.net host; otherwise the configured version is used.
			GraphVersion = settings.WinGraphUrl.Contains("graph.windows.net") ? "v1.0" : settings.GraphVersion;
			WinGraphUrl = settings.WinGraphUrl.Contains("graph.windows.net") ? "https://graph.microsoft.com" : settings.WinGraphUrl;
			ConsistencyLevelHeader = settings.ConsistencyLevelHeader;
			Fields = settings.ContactFields.Keys.ToList();
			DaysToFetch = settings.DaysToFetch;

			_authClient = new AuthClient(settings);
		}

		/// <summary>
		/// Gets the users in the Azure AD.
		/// </summary>
		/// <param name="predefinedFields">Fields that are fetched from graph.</param>
		/// <param name="filter">Odata filter query.</param>
		/// <param name="getContactsWithoutMailbox">Whether to get contacts without a mailbox.</param>
		public List<dynamic> GetUsers(List<string> predefinedFields, string filter, bool getContactsWithoutMailbox)
		{
			// Graph paging carries the filter in a fully-constructed next URL; do not append filter again on subsequent pages.
			var requestUrl = $"{WinGraphUrl}/{GraphVersion}/users{filter}";
			var response = GetResponse(requestUrl);
			var users = JsonConvert.DeserializeObject<GetUserResponse>(response)?.Users?.ToList() ?? new List<dynamic>();
			var filteredUsers = CheckIfMailEnabled(users);
			var nextLink = JsonConvert.DeserializeObject<GetUserResponse>(response)?.NextLink;

			_log.Debug($"{users.Count} new contacts received from graph.");

			// Each page's next link already carries the filter, so pages are followed as given
			// until no next link is returned.
			while (nextLink != null)
			{
				response = GetResponse(nextLink);
				var newUsers = JsonConvert.DeserializeObject<GetUserResponse>(response)?.Users?.ToList() ?? new List<dynamic>();
				users.AddRange(newUsers);
				var newFilteredUsers = CheckIfMailEnabled(newUsers);
				if (newFilteredUsers.Count > 0)
					filteredUsers.AddRange(newFilteredUsers);

				nextLink = JsonConvert.DeserializeObject<GetUserResponse>(response)?.NextLink;
			}

			_log.Debug($"{users.Count} contacts received from graph in total. {filteredUsers.Count} contacts mail enabled. " +
				$"Synch contacts without mailbox set to {getContactsWithoutMailbox}");
			
			// Only mail-enabled users are kept for calendar paging, even when the caller receives
			// the unfiltered list, so GetCalendars indexes into this filtered list.
			this.users = filteredUsers;

			return getContactsWithoutMailbox
				? users
				: filteredUsers;
		}

		// returns a bool that tells wether the loop has finished and a list of the events fetched
		public Tuple<bool, Dictionary<string, List<dynamic>>> GetCalendars(int batchSize, int userProgress)
		{
			Dictionary<string, List<dynamic>> calendarEvents = new Dictionary<string, List<dynamic>>();
			var highestUserBoundry = userProgress + batchSize;
			bool finished = false;

			// The upper bound is inclusive. With 10 users, progress 5 and batch 10, the bound is
			// clamped to 9 and the run is marked finished.
			if (highestUserBoundry > this.users.Count - 1)
			{
				highestUserBoundry = this.users.Count - 1;
				finished = true;
			}

			// Because the bound is inclusive, each call covers batchSize + 1 users; the caller's
			// next progress value decides whether a user is fetched twice.
			for (int i = userProgress; i <= highestUserBoundry; i++)
			{
				var graphUser = users[i];
				if (Convert.ToString(graphUser.GetValue("userPrincipalName")) != null)
				{
					string userId = Convert.ToString(graphUser.GetValue("userPrincipalName"));
					
					List<dynamic> eventList = new List<dynamic>();

					try
					{
						// A user with no stored delta link gets a full fetch of the window; a
						// stored null link means nothing is fetched for that user in this run.
						if (!deltaLinks.ContainsKey(userId))
						{
							// full get
							eventList = GetUserCalendar(userId, DateTime.Now, DateTime.Now.AddDays(DaysToFetch));
						}
						else
						{
							// delta get
							if (deltaLinks[userId] != null)
								eventList = GetUserCalendarDelta(userId, deltaLinks[userId]);
						}
					}
					catch (ApplicationException e)
					{
						_log.Error(userId + " - Error when getting calendar: " + e.Message);
					}
					catch (Exception e)
					{
						_log.Error(userId + " - Error when getting calendar: " + e.ToString());
					}

					// Users with no events are left out of the result, so an absent key means
					// either no changes or a failed fetch.
					if (eventList.Count > 0)
						calendarEvents.Add(userId, eventList);
				}
			}
			
			// calendar events are returned in a dictionary of Integration Id, Events === email, list of events
			return Tuple.Create(finished, calendarEvents);
		}

		private List<dynamic> GetUserCalendar(string userId, DateTime startDateTime, DateTime endDateTime)
		{
			// The "s" format gives a sortable local time with no offset, and calendarView/delta
			// returns a delta link for later runs.
			var requestUrl = $"{WinGraphUrl}/{GraphVersion}/users/{userId}/calendarview/delta?startDateTime={startDateTime:s}&endDateTime={endDateTime:s}";
			_log.Debug($"Full sync - Getting calendar, path: {requestUrl}");
			var response = GetResponse(requestUrl);
			var events = JsonConvert.DeserializeObject<GetCalendarResponse>(response)?.Events?.ToList() ?? new List<dynamic>();
			string deltaLink = JsonConvert.DeserializeObject<GetCalendarResponse>(response)?.deltaLink;
			string nextLink = JsonConvert.DeserializeObject<GetCalendarResponse>(response)?.NextLink;

			// A full fetch always overwrites the stored link, even with null when the response
			// carried none; the pages behind a next link then store the link of the last one.
			if (!deltaLinks.ContainsKey(userId))
				deltaLinks.Add(userId, deltaLink);
			else
				deltaLinks[userId] = deltaLink;

			_log.Debug("Retrieved " + events.Count.ToString() + " events for " + userId);
			if (nextLink != null)
				events.AddRange(GetUserCalendarDelta(userId, nextLink));

			// This only warns; the events of every page are returned.
			if(events.Count >= 200)
				_log.Warn("Maximum amount of allowed events (200) exceeded for " + userId);

			return events;
		}

		public List<dynamic> GetUserCalendarDelta(string userId, string link)
		{
			var requestUrl = link;
			_log.Debug($"Delta sync - Getting calendar, path: {requestUrl}");
			var response = GetResponse(requestUrl);
			var events = JsonConvert.DeserializeObject<GetCalendarResponse>(response)?.Events?.ToList() ?? new List<dynamic>();
			string deltaLink = JsonConvert.DeserializeObject<GetCalendarResponse>(response)?.deltaLink;
			string nextLink = JsonConvert.DeserializeObject<GetCalendarResponse>(response)?.NextLink;

			// dont update links if the call was to a next link page
			if (deltaLink != null)
			{
				if (!deltaLinks.ContainsKey(userId))
					deltaLinks.Add(userId, deltaLink);
				else
					deltaLinks[userId] = deltaLink;
			}

			_log.Debug("Retrieved " + events.Count.ToString() + " events for " + userId);
			if (nextLink != null)
				events.AddRange(GetUserCalendarDelta(userId, nextLink));

			return events;
		}

		public void InitiateFullCalendarSynch()
		{
			// Clearing every stored link makes the next GetCalendars call do a full fetch for
			// every user.
			deltaLinks = new Dictionary<string, string>();
		}

		private string GetResponse(string requestString)
		{
			var client = new RestSharp.RestClient(requestString);
			ProxyHelper.ConfigureRestSharpProxy(client, _settings);
			var bearer = _authClient.AzureAccessToken;

			var restRequest = new RestSharp.RestRequest();
			restRequest.AddHeader("Authorization", $"Bearer {bearer}");

			// Graph needs the eventual consistency header for advanced queries such as $count and
			// some filters.
			if (ConsistencyLevelHeader)
				restRequest.AddHeader("ConsistencyLevel", "eventual");

			var response = client.Execute(restRequest);

			ResponseHelpers.ValidateAzureResponse(requestString, response, _log);

			return response.Content;
		}

		private List<dynamic> CheckIfMailEnabled(List<dynamic> currentUsers)
		{
			var filteredUsers = new List<dynamic>();

			foreach (var user in currentUsers)
			{
				// A user counts as mail-enabled only when the mail property is non-empty.
				if (!String.IsNullOrEmpty(Convert.ToString(user.GetValue("mail"))))
					filteredUsers.Add(user);
			}

			return filteredUsers;
		}
	}
}
