/*
 * Holds the current access token, its UTC expiry, the account name and the serialized MSAL token
 * cache with its format name. It is filled either from an MSAL AuthenticationResult after a
 * sign-in or refresh, or from the values saved in an ExchangeCalendarTimeline's options.
 */
using System;
using Microsoft.Identity.Client;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; }

        internal string AccessToken { get; private set; }

        internal string Email { get; private set; }

        internal byte[] SerializedTokenCache { get; private set; }

        internal string SerializedTokenCacheFormat { get; private set; }

        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            this.ValidUntilUtc = validUntilUtc;
            this.AccessToken = accessToken;
            this.Email = email;
            this.SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {
        }

        /// <summary>
        /// The expiry is converted to UTC, and Email takes the signed-in account's username.
        /// </summary>
        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            this.ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            this.AccessToken = authResult.AccessToken;
            this.Email = authResult.Account.Username;
            this.SerializedTokenCache = serializedTokenCache;
            this.SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        /// <summary>
        /// Email is not set here and keeps any earlier value.
        /// </summary>
        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                // A date string that can't be parsed gives the earliest possible expiry.
                ValidUntilUtc = DateTimeOffset.MinValue;
            }
            AccessToken = timeline.AccessToken;
            // The saved cache is a sequence of numbers; each one is cast to a byte to rebuild the
            // array.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(item => (byte)item).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
