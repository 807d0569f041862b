/*
 * Holds the client identifier, loopback redirect address and Microsoft Graph scopes that the token
 * requests below pass to MSAL.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        public const string ClientId = "YOUR_CLIENT_ID";
        public const string ReplyUri = "http://localhost";
        public static string[] GraphScopes = new string[] { "user.read", "offline_access", "Calendars.Read", "Calendars.Read.Shared" };
    }
}
