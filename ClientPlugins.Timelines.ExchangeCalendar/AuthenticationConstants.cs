namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        public const string ClientId = "your-client-id";
        public const string ReplyUri = "http://localhost";

        /// <summary>
        /// The calendar API that the requests' paths are relative to.
        /// </summary>
        public static string CalendarApiBaseAddress = "https://graph.microsoft.com/v1.0";

        /// <summary>
        /// Scopes requested for every token; silent refresh asks for this same set, so changes may
        /// force users to sign in again.
        /// </summary>
        public static string[] GraphScopes = new string[] { "User.Read", "Calendars.Read", ResourceStrings.GetString(12937), ResourceStrings.GetString(12944) };
    }
}
