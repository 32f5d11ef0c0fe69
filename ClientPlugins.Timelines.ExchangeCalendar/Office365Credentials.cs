/*
 * Holds the current Graph token state: the access token, its UTC expiry, the account email, and
 * the serialized MSAL cache with its format name. It also holds the factories and settings that
 * later fetches use. Token fields come either from an MSAL AuthenticationResult or from values
 * stored on an ExchangeCalendarTimeline. Update attaches the factories and settings separately.
 * All setters are private, so only these members change the state.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; }
        internal string AccessToken { get; private set; }
        internal string Email { get; private set; }
        internal byte[] SerializedTokenCache { get; private set; }

        internal string SerializedTokenCacheFormat { get; private set; }

        internal Func<Group> GetNewGroup { get; private set; }
        internal Func<Activity> GetNewActivity { get; private set; }
        internal Func<string, string> DecryptPassword { get; private set; }
        internal TimeSpan DayStartShift { get; private set; }

        /// <summary>
        /// Keeps on the credentials what the next fetch needs: the entity factories, password
        /// decryption and the day start shift of the current settings.
        /// </summary>
        public static void Update(Office365Credentials credentials, GlobalAppSettings globalAppSettings, IPE ipe,
            Func<Group> newGroup, Func<Activity> newActivity, LogDestination logDestination)
        {
            credentials.GetNewGroup = newGroup;
            credentials.GetNewActivity = newActivity;
            // The method itself is stored, so each decryption call goes through this ipe instance.
            credentials.DecryptPassword = ipe.Decrypt;
            credentials.DayStartShift = (TimeSpan)globalAppSettings.GetSnapshot().GetDayStartShift();
        }

        /// <summary>
        /// The cache format is not set here and stays null until one of the SetGlobalCredentials
        /// methods runs.
        /// </summary>
        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            ValidUntilUtc = validUntilUtc;
            Email = email;
            SerializedTokenCache = serializedTokenCache;
            AccessToken = accessToken;
        }

        public Office365Credentials()
        {
        }

        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // ExpiresOn is converted to UTC so that it matches the meaning of ValidUntilUtc.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            AccessToken = authResult.AccessToken;
            Email = authResult.Account.Username;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                // An unparseable value becomes MinValue, which makes the token look long expired.
                // Only FormatException is caught, so other parse errors propagate.
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                ValidUntilUtc = DateTimeOffset.MinValue;
            }

            AccessToken = timeline.AccessToken;
            // Each element of the timeline's stored cache is converted to a byte one at a time.
            // Email is not set by this method and keeps its previous value.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(a => (byte)a).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
