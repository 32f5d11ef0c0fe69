using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// The account's calendars and their events, signed in with the user credential stored under
    /// the plug-in's content folder by the timeline's key.
    /// </summary>
    public class GoogleCalendarService
    {
        private const string ClientId = "your-client-id";
        private const string ClientSecret = "your-client-secret";
        private static readonly string[] Scopes = { "https://www.googleapis.com/auth/calendar.readonly" };

        /// <summary>
        /// The calendar API the requests go to.
        /// </summary>
        public static string BaseAddress = "https://www.googleapis.com/calendar/v3/";

        private readonly string contentDir;

        public GoogleCalendarService(string contentDir)
        {
            this.contentDir = contentDir;
        }

        /// <summary>
        /// A stored token that is still valid is used as it is; else the user signs in.
        /// </summary>
        public Task<UserCredential> GetCredentialsAsync(string key, CancellationToken cancellationToken)
        {
            return GoogleWebAuthorizationBroker.AuthorizeAsync(new ClientSecrets { ClientId = ClientId, ClientSecret = ClientSecret },
                Scopes, key, cancellationToken, new FileDataStore(contentDir, true));
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string key)
        {
            using var service = await CreateService(key);
            var calendars = await service.CalendarList.List().ExecuteAsync();
            return calendars.Items
                .Select(c => new GoogleCalendarListItem { Id = c.Id, Name = c.Summary, IsDefault = c.Primary == true, IsChecked = c.Primary == true })
                .ToArray();
        }

        /// <summary>
        /// One group per calendar id, with the calendar's single events overlapping the range.
        /// </summary>
        public async Task<CalendarGroup[]> GetCalendarEvents(string key, DateTime from, DateTime to, string[] calendarIds)
        {
            using var service = await CreateService(key);
            var calendars = (await service.CalendarList.List().ExecuteAsync()).Items;
            var groups = new List<CalendarGroup>();
            foreach (var calendarId in calendarIds)
            {
                var calendar = calendars.First(c => c.Id == calendarId);
                var request = service.Events.List(calendarId);
                request.TimeMinRaw = new DateTimeOffset(from).ToString("o");
                request.TimeMaxRaw = new DateTimeOffset(to).ToString("o");
                request.SingleEvents = true;
                var events = await request.ExecuteAsync();
                groups.Add(new CalendarGroup
                {
                    Id = calendarId,
                    Title = calendar.Summary,
                    Color = ColorHelper.RgbValuesToColor(Convert.ToInt32(calendar.BackgroundColor.Substring(1, 2), 16),
                        Convert.ToInt32(calendar.BackgroundColor.Substring(3, 2), 16), Convert.ToInt32(calendar.BackgroundColor.Substring(5, 2), 16)),
                    CalendarEvents = events.Items.Select(e => CalendarEvent.FromGoogleEvent(e, calendar.TimeZone)).ToArray()
                });
            }

            return groups.ToArray();
        }

        private async Task<CalendarService> CreateService(string key)
        {
            return new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = await GetCredentialsAsync(key, CancellationToken.None),
                BaseUri = BaseAddress
            });
        }
    }
}
