/*
 * Wraps one shared authorization client behind async methods that each take a dynamic payload and
 * return a Task of object. InitAuthClient must run first: it stores the offering id, app token and
 * environment in static fields and builds the shared client, which the sign-in, status, header,
 * sign-out and hydration methods then use. GetClientAuthorizationHeaderAsync instead builds its
 * own short-lived client from the stored fields. Most getters log failures and return an empty
 * string, while the delete, sign-out and hydration methods pass exceptions on to the caller.
 */
using System;
using System.IO.Packaging;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using Intuit.Spc.Authorization;

namespace AuthClientElectron
{
    public class Startup
    {
        /// <summary>
        /// Stays null until InitAuthClient succeeds; methods that use it without a null check then
        /// fail with a NullReferenceException, which their catch blocks handle as described on each
        /// method.
        /// </summary>
        private static AuthorizationClient authClient = null;
        /// <summary>
        /// These three fields keep InitAuthClient's inputs so a second client can be built later
        /// with the same settings.
        /// </summary>
        private static String assetAlias = "";
        private static String appToken = "";
        private static String env = "";
        /// <summary>
        /// The fields are set in order before the client is built, so a failing environment
        /// conversion still leaves assetAlias, appToken and env updated. On failure the message is
        /// logged and the previous authClient, null on a first call, is returned.
        /// </summary>
        public async Task<object> InitAuthClient(dynamic payload)
        {
            try
            {
                // This is a process-wide setting, so TLS 1.2 applies to every later
                // ServicePointManager-based connection in the process, not just this client's.
                ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
                string myOfferingId = (string)payload.offeringIdWin;
                Startup.assetAlias = myOfferingId;
                string myAppToken = (string)payload.appToken;
                Startup.appToken = myAppToken;
                string myIdentityEnvString = (string)payload.environment;
                Startup.env = myIdentityEnvString;
                IdentityEnvironment identityEnvironment =
                    AuthorizationClient.ConvertIdentityEnvironmentTextToEnumeration(myIdentityEnvString);

                IntuitAppGroup appgroup = new IntuitAppGroup("QBTango");
                authClient = new AuthorizationClient(DataStorageScope.ProcessIsolation, identityEnvironment, 
                myAppToken, myOfferingId, appgroup);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return authClient;
        }

        /// <summary>
        /// Returns the sign-in URL as a string, or an empty string if the URL is null, the base URL
        /// is malformed or the client is not yet initialized.
        /// </summary>
        public async Task<object> GetLoginUrlAsync(dynamic payload)
        {
            string _loginUrl = "";
            try
            {
                string baseLoginUrl = (string)payload.baseLoginUrl;
                // A malformed baseLoginUrl throws here, and the caller gets an empty string.
                Uri signInPageBaseUrl = new Uri(baseLoginUrl);
                Uri loginUrl = await authClient.CreateWebSignInRequestAsync(true, signInPageBaseUrl);
                if(loginUrl != null)
                {
                    _loginUrl = loginUrl.ToString();
                }

            }
            catch (Exception e)
            {
                Console.WriteLine("Exception thrown: "+e.Message);
            }
            return _loginUrl;
        }

        /// <summary>
        /// Returns the AuthorizationState name as text, or an empty string when the check returns
        /// null or throws.
        /// </summary>
        public async Task<object> CheckStatusAsync(dynamic payload)
        {
            string _authState = "";
            try{
                CheckAuthorizationResult checkAuthorizationResult = await authClient.CheckAuthorizationAsync();
                if(checkAuthorizationResult != null)
                {
                    Console.WriteLine(checkAuthorizationResult.AuthorizationState.ToString());
                    _authState = checkAuthorizationResult.AuthorizationState.ToString();
                }
            }
            catch(Exception e)
            {
                Console.WriteLine(e.Message);
            }
            
            return _authState;

        }

        /// <summary>
        /// Returns true even when no client exists; errors are logged and then rethrown, unlike the
        /// getters.
        /// </summary>
        public async Task<object> DeleteAllDataAsync(dynamic payload){
            try{
                if(authClient != null)
                {
                    await authClient.DeleteAllDataAsync();
                }
                return true;
               
            }
            catch(System.Exception e)
            {
                Console.WriteLine(e.Message);
                throw e;
            }
        }
        /// <summary>
        /// The payload itself is cast to a string, so callers pass the response URL directly rather
        /// than an object with a property. A null payload or any failure yields an empty string.
        /// </summary>
        public async Task<object> SignInWithBearerTokenAsync(dynamic payload){
            string _userName= "";
            if(payload != null)
            {
                try{
                    String signInUrl = (String)payload;
                    Uri signInPageUrl = new Uri(signInUrl);
                    SignInResult signInResult = await authClient.SignInWithWebAuthorizationResponseAsync(signInPageUrl);    
                    if(signInResult.Username != null)
                    {
                        _userName = signInResult.Username;
                    }
                    
                }
                catch(Exception e)
                {
                    Console.WriteLine(e.Message);
                }
                
            }
                
            return _userName;

        }

        /// <summary>
        /// ToString gives the whole header, scheme and token together, whereas
        /// GetClientAuthorizationHeaderAsync returns only the Parameter part.
        /// </summary>
        public async Task<object> GetOauthHeaderAsync(dynamic payload)
        {
            string _authHeader ="";
            try{
                CheckAuthorizationResult authorizationHeaders = await authClient.CheckAuthorizationAsync();
                if(authorizationHeaders != null){
                    if(authorizationHeaders.AuthenticationHeaderValue != null){
                        _authHeader = authorizationHeaders.AuthenticationHeaderValue.ToString();
                    }
                }
                
            }
            catch(Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return _authHeader;
        }

        /// <summary>
        /// Builds a throwaway client with the stored settings plus a "ClientCredentials" argument;
        /// the local authClient hides the static field, so the shared client is untouched.
        /// </summary>
        public async Task<object> GetClientAuthorizationHeaderAsync(dynamic payload)
        {
            string clientAuthHeaderFromStorage = "";
            try
            {
                string offeringIdWin = Startup.assetAlias;
                string myAppToken = Startup.appToken;
                IdentityEnvironment identityEnvironment =
                        AuthorizationClient.ConvertIdentityEnvironmentTextToEnumeration(Startup.env);
                IntuitAppGroup appgroup = new IntuitAppGroup("QBTango");
                AuthorizationClient authClient = new AuthorizationClient(DataStorageScope.ProcessIsolation, identityEnvironment,
                    myAppToken, offeringIdWin, appgroup, "ClientCredentials");

                // Clears any existing sign-in first; if the check below still reports Authorized,
                // no sign-in happens and an empty string is returned.
                await authClient.SignOutAsync();
                CheckAuthorizationResult checkAuthorizationResult = await authClient.CheckAuthorizationAsync();
                if(checkAuthorizationResult == null || checkAuthorizationResult.AuthorizationState != AuthorizationState.Authorized)
                {
                   
                    await authClient.SignInWithClientCredentialsAsync();
                    checkAuthorizationResult = await authClient.CheckAuthorizationAsync();
                    // The null-conditional chain turns a missing result or header into null, which
                    // the check below leaves as an empty string.
                    String clientAuthHeader = checkAuthorizationResult?.AuthenticationHeaderValue?.Parameter;
                    if (!String.IsNullOrEmpty(clientAuthHeader))
                    {
                        clientAuthHeaderFromStorage = clientAuthHeader;
                    }
                }
                // Cleanup runs only on the success path; an earlier exception skips both sign-out
                // and data deletion.
                await authClient.SignOutAsync();
                await authClient.DeleteAllDataAsync();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return clientAuthHeaderFromStorage;
            
        }
        /// <summary>
        /// Returns true even when no client exists; exceptions go to the caller without logging.
        /// </summary>
        public async Task<object> SignOutAsync(dynamic payload)
        {
            try{
                if(authClient != null)
                {
                    await authClient.SignOutAsync();
                }
                return true;
               
            }
            catch(System.Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Returns the hydration URL as text, or an empty string for a null payload or a cancelled
        /// request; any exception, including a null result, reaches the caller.
        /// </summary>
        public async Task<object> RetrieveHydrationURL(dynamic payload)
        {

            string hydrationUrl = "";
            try
            {

                if (payload != null)
                {
                    Uri targetURL = new Uri((string)payload.targetUrl);
                    // realmId is taken from the dynamic payload without a cast, so a non-string
                    // value fails at run time with an exception that is rethrown.
                    string realmId = payload.realmId;
                    // A new Window is created on every call and handed to the client request.
                    Window window = new Window();
                    WebSessionHydrationUrlResult result = await authClient.RetrieveWebSessionHydrationUrlAsync(window, targetURL, realmId);
                   
                    if (!result.Canceled)
                    {
                        hydrationUrl = result.HydrationUrl.ToString();
                    }

                }

            }
            catch (Exception e)
            {
                throw e;
            }

            return hydrationUrl;
        }
        /// <summary>
        /// When not cancelled, the Cookies object is returned as is. Callers therefore get either
        /// that object or an empty string, depending on the outcome.
        /// </summary>
        public async Task<object> RetrieveHydrationCookies(dynamic payload)
        {
            string hydrationCookies = "";

            try
            {
                if (payload != null)
                {
                    Uri targetURL = new Uri((string)payload.targetUrl);
                    string realmId = payload.realmId;
                    Window window = new Window();
                    WebSessionHydrationCookiesResult result = await authClient.RetrieveWebSessionHydrationCookiesAsync(window, targetURL, realmId);

                    if (!result.Canceled)
                    {
                        return result.Cookies;
                    }

                }

            }
            catch (Exception e)
            {
                throw e;
            }
            return hydrationCookies;
        }


    }
}
