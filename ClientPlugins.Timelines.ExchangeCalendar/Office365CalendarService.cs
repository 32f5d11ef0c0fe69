/*
 * Reads a user's Office 365 calendar through REST calls and returns it as timeline activities. The
 * appointment methods hand the timeline, the credential helpers and this service itself to
 * ExchangeCalendarImporter. Each REST call goes through SendAsync, which first checks that the
 * shared credentials hold a token valid for at least two more minutes, renewing them otherwise.
 * Renewed tokens are written back onto the timeline and saved through the message client, so the
 * timeline's stored token and the shared credentials object stay in step.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Json;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication _authentication;
        private readonly Office365Credentials _credentials;

        private readonly TimelinesMessageClient _timelinesMessageClient;

        public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient)
        {
            _credentials = globCredentials;
            _authentication = authentication;
            _timelinesMessageClient = timelinesMessageClient;
        }
        /// <summary>
        /// The timeline's appointments from one local time to another. A token stored on the
        /// timeline is loaded first, so a restarted host uses it.
        /// </summary>
        public Activity[] GetAppointments_Office365(Timeline timeline, DateTime from, DateTime to, string query, bool matchAll)
        {
            var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
            // The timeline's stored token is loaded into the shared credentials only when one
            // exists; otherwise the import runs with whatever the shared credentials already hold.
            if (exchangeTimeline.AccessToken != null)
                _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

            return ExchangeCalendarImporter.GetEvents(exchangeTimeline, _credentials.GetNewGroup, _credentials.GetNewActivity, from, to, this,
                _credentials.DecryptPassword, _credentials.DayStartShift);
        }

        /// <summary>
        /// The appointments from the start of one host day to the start of another.
        /// </summary>
        public Activity[] GetAppointments_Office365(Timeline timeline, int startDate, int endDate, string query, bool matchAll)
        {
            return GetAppointments_Office365(timeline, startDate.AsStartDateTime(_credentials.DayStartShift),
                endDate.AsStartDateTime(_credentials.DayStartShift), query, matchAll);
        }

        public async Task<Office365CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
        {
            // The "s" format writes the times as yyyy-MM-ddTHH:mm:ss, with no zone offset and no
            // fractions of a second.
            var message = $"/me/calendarview?startDateTime={from:s}&endDateTime={to:s}";
            var result = await SendAsync(message, timeline).ConfigureAwait(false);

            // A response without a "value" property yields null rather than an empty array, so
            // callers must check for null.
            var value = JToken.Parse(result)["value"];
            return value is null
                ? null
                : JsonConvert.DeserializeObject<Office365CalendarItem[]>(value.ToString(), JsonSettings.Default);
        }
        
        private async Task EnsureValidCredentials(ExchangeCalendarTimeline timeline)
        {
            // Renewal starts two minutes before expiry, so a token cannot lapse during the
            // request. For example, with ValidUntilUtc at 10:01 and the time now 10:00, the check
            // fails and the token is renewed.
            if (_credentials.ValidUntilUtc >= DateTimeOffset.UtcNow.Add(TimeSpan.FromMinutes(2)))
                return;

            // With no serialized token cache there is nothing to refresh from, so a full sign-in
            // runs instead of a silent refresh.
            if (_credentials.SerializedTokenCache is null)
                await _authentication.AuthenticateAsync().ConfigureAwait(false);
            else
                await _authentication.RefreshTokenSilentlyAsync(false).ConfigureAwait(false);

            // Without a timeline, a renewed token lives only in the shared credentials and is not
            // persisted.
            if (timeline is not null)
                SaveCredentialsInTimeline(timeline);
        }

        public async Task<Office365TimeZoneSetting> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
        {
            var message = "/me/mailboxsettings/timezone";
            var result = await SendAsync(message, timeline).ConfigureAwait(false);

            // The DTO's value is wrapped in the returned setting object.
            return new Office365TimeZoneSetting(JsonConvert.DeserializeObject<Office365TimeZoneSettingDto>(result, JsonSettings.Default).value);
        }

        public async Task<string> SendAsync(string url, ExchangeCalendarTimeline timeline = null)
        {
            await EnsureValidCredentials(timeline).ConfigureAwait(false);
            // The header is built after EnsureValidCredentials, so it carries a token that was
            // just renewed.
            AuthenticationHeaderValue headerValue = new AuthenticationHeaderValue("Bearer", _credentials.AccessToken);
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // This asks the service to return event times in UTC rather than in the mailbox's
                // zone.
                client.DefaultRequestHeaders.Add("Prefer", "outlook.timezone=\"UTC\"");
                client.DefaultRequestHeaders.Authorization = headerValue;
                HttpResponseMessage res = await client.GetAsync(AuthenticationConstants.CalendarApiBaseAddress + url).ConfigureAwait(false);
                var result = await res.Content.ReadAsStringAsync().ConfigureAwait(false);

                // The body is read before the status check so that a failure message includes the
                // server's reply.
                if (!res.IsSuccessStatusCode)
                    throw new Exception($"Request: {url} failed:{Environment.NewLine} Statues: {res.StatusCode}{Environment.NewLine} Message: {result}");

                return result;
            }
        }

        private void SaveCredentialsInTimeline(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = _credentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
            // Each byte of the token cache is widened to an int for storage on the timeline.
            timeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(item => (int)item).ToArray();
            timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;
            // .Result blocks the calling thread until the save completes, even though the caller
            // is async.
            var response = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            // The returned timestamp is copied back so the timeline object matches the saved
            // version.
            timeline.Timestamp = response.Timestamp;
        }
    }
}
