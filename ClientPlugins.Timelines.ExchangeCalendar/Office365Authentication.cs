/*
 * Gets Microsoft identity tokens through MSAL and writes the result into a shared
 * Office365Credentials object. A refresh first copies the stored serialized cache into a private
 * byte field. A fresh client loads that field through the before-access callback and tries a
 * silent acquisition for the first cached account. When MSAL says user interaction is required, or
 * the caller asks for it, an interactive sign-in runs instead. After any cache access that changes
 * state, the cache is reserialized into the field, which then goes to the credentials with its
 * format name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Oblatix.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        /// <summary>
        /// Format tag saved next to the cache bytes; it matches the SerializeMsalV3 call in
        /// OnAfterAccess.
        /// </summary>
        private const string CacheFormat = "MsalV3";

        private readonly Office365Credentials _globalCredentials;

        /// <summary>
        /// Working copy of the cache bytes: OnBeforeAccess reads it, OnAfterAccess replaces it, and
        /// it is handed to the credentials after each acquisition.
        /// </summary>
        private byte[] _serializedTokenCache;

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            _globalCredentials = globalCredentials;
        }

        public async Task AuthenticateAsync()
        {
            IPublicClientApplication publicClientApplication = PublicClientApplicationBuilder
                .Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            // Only the after-access callback is registered here, so the interactive client starts
            // from an empty in-memory cache and the field picks up whatever the sign-in writes.
            publicClientApplication.UserTokenCache.SetAfterAccess(OnAfterAccess);

            AuthenticationResult authResult = await publicClientApplication.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
                .ExecuteAsync();

            _globalCredentials.SetGlobalCredentials(authResult, _serializedTokenCache, CacheFormat);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate)
        {
            try
            {
                // Copied before either branch so that OnBeforeAccess has the stored cache to load,
                // and so that an unchanged cache is passed back as it was.
                _serializedTokenCache = _globalCredentials.SerializedTokenCache;
                if (shouldAuthenticate)
                {
                    await AuthenticateAsync().ConfigureAwait(continueOnCapturedContext: false);
                    return;
                }

                IPublicClientApplication publicClientApplication = PublicClientApplicationBuilder
                    .Create(AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();

                publicClientApplication.UserTokenCache.SetBeforeAccess(OnBeforeAccess);

                // Reading the accounts triggers OnBeforeAccess, which fills MSAL's cache from the
                // field before the silent call looks for the first account.
                IEnumerable<IAccount> accounts = await publicClientApplication.GetAccountsAsync().ConfigureAwait(continueOnCapturedContext: false);

                // Registered before the silent call so that tokens renewed by it are written back
                // into the field.
                publicClientApplication.UserTokenCache.SetAfterAccess(OnAfterAccess);

                var authResult = await publicClientApplication
                    .AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault<IAccount>())
                    .ExecuteAsync();

                _globalCredentials.SetGlobalCredentials(authResult, _serializedTokenCache, CacheFormat);
            }
            catch (Exception exception)
            {
                // Only MsalUiRequiredException leads to an interactive sign-in; other errors are
                // logged and the credentials stay as they were. Exceptions thrown by
                // AuthenticateAsync here reach the caller.
                if (!(exception is MsalUiRequiredException))
                {
                    ApplicationLog.WriteError(exception);
                }
                else
                {
                    await AuthenticateAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
            }
        }

        /// <summary>
        /// Loads the field into MSAL's cache, trying the MSAL v3 format first and then ADAL v3, and
        /// logs each failure. When the field is null, the cache stays empty.
        /// </summary>
        private void OnBeforeAccess(TokenCacheNotificationArgs args)
        {
            if (this._serializedTokenCache != null)
            {
                try
                {
                    args.TokenCache.DeserializeMsalV3(this._serializedTokenCache, false);
                    return;
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(this._serializedTokenCache);
                        return;
                    }
                    catch (Exception ex2)
                    {
                        ApplicationLog.WriteError(ex2);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Reserializes only when MSAL reports a change; otherwise the field keeps its earlier
        /// bytes.
        /// </summary>
        private void OnAfterAccess(TokenCacheNotificationArgs args)
        {
            if (args.HasStateChanged)
            {
                this._serializedTokenCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
