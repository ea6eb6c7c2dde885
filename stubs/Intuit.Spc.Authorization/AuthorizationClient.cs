// Stand-in for the sign-in service's client library (Intuit.Spc.Authorization), which talks to a
// sign-in service that can't be reached here. Each client keeps its sign-in in memory; the
// sign-in page is not served, and its redirect back carries the user name as the query value
// "username".
using System;
using System.Net;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;

namespace Intuit.Spc.Authorization
{
    public enum IdentityEnvironment
    {
        Production,
        PreProduction,
        Development
    }

    public enum DataStorageScope
    {
        ProcessIsolation
    }

    public enum AuthorizationState
    {
        NotAuthorized,
        Authorized
    }

    public class IntuitAppGroup
    {
        public IntuitAppGroup(string name) { }
    }

    public class CheckAuthorizationResult
    {
        public AuthorizationState AuthorizationState { get; internal set; }
        public AuthenticationHeaderValue AuthenticationHeaderValue { get; internal set; }
    }

    public class SignInResult
    {
        public string Username { get; internal set; }
    }

    public class WebSessionHydrationUrlResult
    {
        public bool Canceled { get; internal set; }
        public Uri HydrationUrl { get; internal set; }
    }

    public class WebSessionHydrationCookiesResult
    {
        public bool Canceled { get; internal set; }
        public CookieCollection Cookies { get; internal set; }
    }

    public class AuthorizationClient
    {
        private readonly IdentityEnvironment environment;
        private readonly string offeringId;
        private readonly string grantType;
        private string token;

        public AuthorizationClient(DataStorageScope scope, IdentityEnvironment environment, string appToken,
            string offeringId, IntuitAppGroup appGroup, string grantType = "AuthorizationCode")
        {
            this.environment = environment;
            this.offeringId = offeringId;
            this.grantType = grantType;
        }

        public static IdentityEnvironment ConvertIdentityEnvironmentTextToEnumeration(string text)
        {
            return (IdentityEnvironment)Enum.Parse(typeof(IdentityEnvironment), text, true);
        }

        public Task<Uri> CreateWebSignInRequestAsync(bool useDefaultBrowser, Uri signInPageBaseUrl)
        {
            var page = signInPageBaseUrl ?? new Uri("https://signin." + environment.ToString().ToLowerInvariant() + ".invalid/login");
            return Task.FromResult(new Uri(page, "?offering_id=" + Uri.EscapeDataString(offeringId)));
        }

        public Task<SignInResult> SignInWithWebAuthorizationResponseAsync(Uri redirect)
        {
            var username = HttpUtility.ParseQueryString(redirect.Query)["username"];
            if (String.IsNullOrEmpty(username))
                throw new ArgumentException("The sign-in response carries no user name.");
            token = NewToken();
            return Task.FromResult(new SignInResult { Username = username });
        }

        public Task SignInWithClientCredentialsAsync()
        {
            if (grantType != "ClientCredentials")
                throw new InvalidOperationException("This client was not made for client credentials.");
            token = NewToken();
            return Task.FromResult(0);
        }

        public Task<CheckAuthorizationResult> CheckAuthorizationAsync()
        {
            return Task.FromResult(token == null
                ? new CheckAuthorizationResult { AuthorizationState = AuthorizationState.NotAuthorized }
                : new CheckAuthorizationResult
                {
                    AuthorizationState = AuthorizationState.Authorized,
                    AuthenticationHeaderValue = new AuthenticationHeaderValue("Bearer", token)
                });
        }

        public Task SignOutAsync()
        {
            token = null;
            return Task.FromResult(0);
        }

        public Task DeleteAllDataAsync()
        {
            return SignOutAsync();
        }

        public Task<WebSessionHydrationUrlResult> RetrieveWebSessionHydrationUrlAsync(object owner, Uri target, string realmId)
        {
            if (token == null) return Task.FromResult(new WebSessionHydrationUrlResult { Canceled = true });
            var url = new UriBuilder(target.Scheme, target.Host, target.Port, "/hydrate",
                "?realmId=" + Uri.EscapeDataString(realmId ?? "") + "&ott=" + NewToken()).Uri;
            return Task.FromResult(new WebSessionHydrationUrlResult { HydrationUrl = url });
        }

        public Task<WebSessionHydrationCookiesResult> RetrieveWebSessionHydrationCookiesAsync(object owner, Uri target, string realmId)
        {
            if (token == null) return Task.FromResult(new WebSessionHydrationCookiesResult { Canceled = true });
            var cookies = new CookieCollection { new Cookie("session", NewToken(), "/", target.Host) };
            return Task.FromResult(new WebSessionHydrationCookiesResult { Cookies = cookies });
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
