/*
 * Gets Microsoft Graph access tokens through an MSAL public client, either by interactive sign-in
 * or silently from a stored token cache, and writes each result onto a shared Office365Credentials
 * object. RefreshTokenSilentlyAsync first copies the serialized cache from the credentials into a
 * field. The before-access callback loads those bytes into MSAL's cache, and the after-access
 * callback writes MSAL's changed cache back into the same field. That field is then saved on the
 * credentials together with the new token. A silent attempt that MSAL says needs user interaction
 * falls back to interactive sign-in.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private readonly Office365Credentials globalCredentials;
        private byte[] serializedTokenCache;
        private const string MsalV3Format = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            this.globalCredentials = globalCredentials;
        }

        public async Task AuthenticateAsync()
        {
            var clientApp =
                PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                .Build();

            // Only the after-access hook is set here, so the cache that sign-in produces is
            // captured into the field and saved together with the token.
            clientApp.UserTokenCache.SetAfterAccess(CacheAfterAccessNotification);

            var result =
                await clientApp.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
                .ExecuteAsync();

            globalCredentials.SetGlobalCredentials(result, serializedTokenCache, MsalV3Format);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate)
        {
            // This must run before the client is built, because the before-access callback reads
            // this field to seed MSAL's cache.
            serializedTokenCache = globalCredentials.SerializedTokenCache;

            if (shouldAuthenticate)
            {
                await AuthenticateAsync().ConfigureAwait(false);
                return;
            }

            var clientApp =
                PublicClientApplicationBuilder.Create(
                        AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();

            // The hook is registered before GetAccountsAsync, so the account list comes from the
            // stored cache.
            clientApp.UserTokenCache.SetBeforeAccess(CacheBeforeAccessNotification);

            var accounts =
                await clientApp.GetAccountsAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

            clientApp.UserTokenCache.SetAfterAccess(CacheAfterAccessNotification);

            try
            {
                // If the cache held no account, FirstOrDefault gives null and MSAL reports that
                // user interaction is required, which leads to the interactive path below.
                var result =
                    await clientApp.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault()).ExecuteAsync();

                globalCredentials.SetGlobalCredentials(result, serializedTokenCache, MsalV3Format);
                clientApp = null;
            }
            catch (Exception ex)
            {
                // Only a UI-required failure falls back to interactive sign-in; other errors are
                // logged and passed on, so the caller does not go on with the expired credentials.
                if (ex is MsalUiRequiredException)
                {
                    await AuthenticateAsync().ConfigureAwait(false);
                }
                else
                {
                    ApplicationLog.WriteError(ex);
                    throw;
                }
            }
        }

        private void CacheBeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            if (serializedTokenCache != null)
            {
                try
                {
                    // The bytes are merged into the existing cache rather than replacing it.
                    args.TokenCache.DeserializeMsalV3(serializedTokenCache, shouldClearExistingCache: false);
                }
                catch (Exception ex)
                {
                    // When the MSAL v3 format fails, the older ADAL v3 format is tried. Both
                    // failures are only logged, so token acquisition goes on with whatever the
                    // cache already holds.
                    ApplicationLog.WriteError(ex);
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(serializedTokenCache);
                    }
                    catch (Exception adalV3Error)
                    {
                        ApplicationLog.WriteError(adalV3Error);
                    }

                }
            }
        }

        private void CacheAfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // MSAL sets HasStateChanged only when it wrote to the cache, so after a read-only
            // access the field keeps its earlier bytes.
            if (args.HasStateChanged)
            {
                serializedTokenCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
