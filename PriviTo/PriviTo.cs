/*
 * Exposes the plugin's entry points as Task<object> methods that take object arrays, and keeps
 * OAuth state in static fields shared by every instance. Login runs in order: SetParams or GetCode
 * stores the client id, secret and redirect URI, and GetCode also opens the authorize page.
 * AccessToken then exchanges the authorization code through GetToken, fetches the API version and
 * hands back the refresh token, DES-encrypted with the first 8 characters of the client secret.
 * ShowContact and StoreCallInformation later receive that encrypted token, decrypt it, refresh the
 * access token and pass the shared AuthJson to ContactOperation. Entry points answer "401" when
 * credentials were never set and "402" for unusable inputs.
 */
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Globalization;

namespace PriviTo
{
    public class PriviTo
    {
        #region authorization params

        /// <summary>
        /// Returned when the client id or secret, and for AccessToken also the redirect URI, have
        /// not been set.
        /// </summary>
        private readonly string needParams = "401";
        /// <summary>
        /// Returned when a required input element is empty or the client secret is shorter than 8
        /// characters.
        /// </summary>
        private readonly string errorParams = "402";
        /// <summary>
        /// Static, so credentials set through one instance are used by every other instance in the
        /// process.
        /// </summary>
        private static string clientId = "";
        private static string clientSecret = "";
        private static string redirectUri = "";

        /// <summary>
        /// Set from the first 8 characters of clientSecret before any encrypt or decrypt; DES needs
        /// an 8-byte key, which those characters give only when each one is a single byte in UTF-8.
        /// </summary>
        private static string DESKey = "";
        private static string refreshToken = "";

        //store accesstoken information
        private static AuthJson authInfo = new AuthJson();

        //login server, from SALESFORCE_LOGIN_URL when set
        private static string LoginUrl => Environment.GetEnvironmentVariable("SALESFORCE_LOGIN_URL") ?? "https://login.salesforce.com";

        #endregion

        #region private functions
        /// <summary>
        /// Lanuch url with default or custom browser.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="customBrowserPath"></param>
        /// <returns></returns>
        private static bool LaunchUrl(string url, string customBrowserPath)
        {
            // Callers ignore the result; an empty URL, such as ContactOperation.ShowContact
            // returns on failure, only logs.
            if (string.IsNullOrEmpty(url))
            {
                LogHelper.Log(string.Format("{0} Error: Launch url failed.", DateTime.Now.ToString()), false);
                return false;
            }
            if (string.IsNullOrEmpty(customBrowserPath))
            {
                // Without a browser path the URL is handed to the shell, which opens it with the
                // system's default handler.
                Process.Start(url);
            }
            else
            {
                // The URL is passed as the command-line argument to the given browser executable.
                Process.Start(customBrowserPath, url);
            }
            return true;
        }
        /// <summary>
        /// Checked str convertble to datetime.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static DateTime? convertToDateTime(string s)
        {
            DateTime time;
            // The layout must match exactly, so a value without seconds or with a T separator
            // returns null; a null provider means the current culture.
            if (DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss", null, DateTimeStyles.None, out time))
            {
                return time;
            }
            return null;
        }
        /// <summary>
        /// Encrpt text with key(ECB mode, Pkcs7 padding).
        /// </summary>
        /// <param name="value"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private string DESEncrypt(string value,string _deskey=null)
        {
            if (string.IsNullOrEmpty(_deskey))
            {
                _deskey = DESKey;
            }
            // DES rejects any key that is not 8 bytes, and there is no catch here, so a bad key
            // throws to the caller.
            byte[] keys = Encoding.UTF8.GetBytes(_deskey);
            byte[] texts = Encoding.UTF8.GetBytes(value);
            var encryptProvider = new DESCryptoServiceProvider()
            {
                Key = keys,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };
            // PKCS7 pads to whole 8-byte blocks and always adds at least one byte: a 20-byte token
            // becomes 24 bytes and 32 Base64 characters, and a 16-byte one also becomes 24 bytes.
            var encrypted = encryptProvider.CreateEncryptor().TransformFinalBlock(texts, 0, texts.Length);
            return Convert.ToBase64String(encrypted);
        }
        /// <summary>
        /// Decrpt with key(ECB mode, Pkcs7 padding).
        /// </summary>
        /// <param name="value"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private string DESDecrypt(string value,string _deskey=null)
        {
            // Bad Base64, a wrong key or bad padding all end in the catch and return an empty
            // string, which then goes out as an empty refresh token.
            try
            {
                if (string.IsNullOrEmpty(_deskey))
                {
                    _deskey = DESKey;
                }
                byte[] keys = Encoding.UTF8.GetBytes(_deskey);
                byte[] texts = Convert.FromBase64String(value);
                var encryptProvider = new DESCryptoServiceProvider()
                {
                    Key = keys,
                    Mode = CipherMode.ECB,
                    Padding =PaddingMode.PKCS7
                };
                byte[] encrypted = encryptProvider.CreateDecryptor().TransformFinalBlock(texts, 0, texts.Length);
                return Encoding.UTF8.GetString(encrypted);
            }
            catch 
            {
                //date error
                return string.Empty;
            }
        }
        /// <summary>
        /// Request  refresh acccesstoken api.
        /// </summary>
        /// <returns></returns>
        private bool RefreshAccessToken()
        {
            try
            {
                // Refresh-token grant against the login server, sent form-encoded because HttpPost
                // gets no bearer token.
                string refreshTokenUrl = LoginUrl + "/services/oauth2/token";
                string httpbody = string.Format("grant_type=refresh_token&client_id={0}&client_secret={1}&refresh_token={2}", clientId, clientSecret, authInfo.refresh_token);
                LogHelper.Log(string.Format("{0} Notice: refresh AcccessToken request. ", DateTime.Now.ToString()),false);
                string refreshResponse = MyWebService.HttpPost(refreshTokenUrl, httpbody);
                // Any non-empty reply is taken as success, including the "400" HttpPost returns on
                // that status; a reply that does not deserialize ends in the catch and returns
                // false.
                if (!string.IsNullOrEmpty(refreshResponse))
                {
                    LogHelper.Log(string.Format("{0} refresh AcccessToken: response received. ", DateTime.Now.ToString()),false);
                    RefreshTokenJson refreshTokenJson = JsonConvert.DeserializeObject<RefreshTokenJson>(refreshResponse);
                    // Only the access token and instance URL are replaced, and the refresh token
                    // stays. Both callers ignore the returned bool and go on with whatever
                    // authInfo holds.
                    authInfo.access_token = refreshTokenJson .access_token;
                    authInfo.instance_url = refreshTokenJson.instance_url;
                    return true;
                }
            }
            catch (Exception err)
            {
                LogHelper.Log(string.Format("{0} Error: New auth an exception occurs. Reason: {1}", DateTime.Now.ToString(), err.Message), false);
            }
            return false;
        }
        /// <summary>
        /// Request AccessToken by Authorization code
        /// </summary>
        /// <param name="url"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        private string GetToken(string url,string code)
        {
            string accessToken = "";
            // OAuth requires redirect_uri to match the one sent in the authorize request, so
            // redirectUri must not change between GetCode and AccessToken.
            string httpbody = string.Format("grant_type=authorization_code&code={0}&client_id={1}&client_secret={2}&redirect_uri={3}", code, clientId, clientSecret, redirectUri);
            string response = MyWebService.HttpPost(url, httpbody);

            // An empty reply returns empty, and the 400 sentinel is passed through so that
            // AccessToken can return it unchanged.
            if (string.IsNullOrEmpty(response))
            {
                return accessToken;
            }
            else if (response == MyWebService.expirecode)
            {
                return MyWebService.expirecode;
            }
            try
            {
                // Replaces the shared authInfo with the full token reply, including the refresh
                // token that AccessToken later encrypts.
                authInfo = JsonConvert.DeserializeObject<AuthJson>(response);
                if (!string.IsNullOrEmpty(authInfo.access_token))
                {
                    LogHelper.Log(string.Format("{0} Notice: get AccessToken. ", DateTime.Now.ToString()), false);
                    ContactOperation operate = new ContactOperation(authInfo);
                    if (operate != null)
                    {
                        ContactOperation.version = operate.GetVersion();
                        LogHelper.Log(string.Format("{0} Notice: get version [V{1}]. ", DateTime.Now.ToString(), ContactOperation.version), false);
                        // Login counts only when the version list is also reachable: an empty
                        // version leaves accessToken empty even though authInfo was already
                        // replaced.
                        if (!string.IsNullOrEmpty(ContactOperation.version))
                        {
                            accessToken = authInfo.access_token;
                        }
                    }
                    else
                    {
                        LogHelper.Log(string.Format("{0} Out of memory: new ContactOperation failed.", DateTime.Now.ToString()), false);
                    }
                }
                else
                {
                    LogHelper.Log(string.Format("{0} Warning: New GetToken response failed.", DateTime.Now.ToString()), false);
                }
            }
            catch (Exception err)
            {
                accessToken = "";
                LogHelper.Log(string.Format("{0} Error: An exception occurs when GetToken. Reason: {1}", DateTime.Now.ToString(), err.Message), false);
            }
            return accessToken; 
        }

        #endregion

        #region Plugin Function
        /// <summary>
        /// Set log file path.
        /// </summary>
        /// <param name="input">log file path for log</param>
        /// <returns></returns>
        public async Task<object> SetLogPath(object input)
        {
            Ping pingSender = new Ping();
            pingSender.SendAsync("127.0.0.1", null);
            LogHelper.Log(string.Format("{0} Notice: ----async end.---- ", DateTime.Now.ToString()), false);
            string myLogPath = input.ToString();
            // These log lines still go to the previous directory; the new path applies from the
            // next Log call, and only if it names an existing directory. A null input throws at
            // ToString and faults the returned task.
            LogHelper.Log(string.Format("{0} Debug:  logPath = {1}", DateTime.Now.ToString(), myLogPath), false);
            LogHelper.SetLogPath(myLogPath);
            return null;
        }
        /// <summary>
        /// Get autorization code by lanuch url.
        /// </summary>
        /// <param name="input">launch url, url for temp </param>
        /// <returns>true or false</returns>
        public async Task<object> GetCode(object[] input)
        {
            Ping pingSender = new Ping();
            pingSender.SendAsync("127.0.0.1", null);
            LogHelper.Log(string.Format("{0} Notice: ----async end.---- ", DateTime.Now.ToString()), false);
            // Input order: browser path (may be empty), client id, client secret (masked in the
            // log), redirect URI. A null element throws from ToString before the try, which faults
            // the task instead of returning false.
            for (int i = 0; i < input.Length; i++)
            {
                string myInput = input[i].ToString();
                LogHelper.Log(string.Format("{0} Fun[GetCode]: input[{1}] = {2}.", DateTime.Now.ToString(), i, i == 2 ? "******" : input[i]),false);
                if (string.IsNullOrEmpty(myInput) && i != 0)
                {
                    LogHelper.Log(string.Format("{0} Fun[GetCode]: input[{1}] = {2}.", DateTime.Now.ToString(), i, i == 2 ? "******" : input[i]), false);
                    return false;
                }
            }
            bool returnResult = true;
            try
            {
                // Fewer than four elements throw IndexOutOfRangeException at the first absent
                // index, which the catch turns into false; fields assigned before that index keep
                // their new values.
                string myBrowserPath = input[0].ToString();
                //Authorization params
                clientId = input[1].ToString();
                clientSecret = input[2].ToString();
                redirectUri = input[3].ToString();
                LogHelper.Log(string.Format("{0} Notice:The clientSecret length = {1}", DateTime.Now.ToString(), clientSecret.Length), false);
                // Checked because DESKey takes the first 8 characters of the secret.
                if (clientSecret.Length < 8)
                {
                    LogHelper.Log(string.Format("{0} Error:The length of ClientSecret is at least 8，please checked.", DateTime.Now.ToString()), false);
                    return false;
                }
                DESKey = clientSecret.Substring(0, 8);
                string baseUri = LoginUrl + "/services/oauth2/authorize";
                // response_type=code asks the login server to redirect to redirectUri with an
                // authorization code, which is the input AccessToken expects.
                string uri = string.Format("{0}?response_type=code&client_id={1}&redirect_uri={2}", baseUri, clientId, redirectUri);
                LogHelper.Log(string.Format("{0} Getcode success.", DateTime.Now.ToString()), false);
                // The method returns true once the launch is attempted; Process.Start failures
                // land in the catch and give false.
                LaunchUrl(uri, myBrowserPath);
            }
            catch (Exception err)
            {
                returnResult = false;
                LogHelper.Log(string.Format("{0} Error: GetCode an exception occurs. Reason: {1}", DateTime.Now.ToString(), err.Message), false);
            }
            return returnResult;
        }
        /// <summary>
        /// Set authorization params.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<object> SetParams(object[] input)
        {
            Ping pingSender = new Ping();
            pingSender.SendAsync("127.0.0.1", null);
            // Input order: client id, client secret (masked), redirect URI, all required. Unlike
            // GetCode, this sets no DESKey and opens nothing, and fewer than three elements throw
            // outside any catch, faulting the task.
            for (int i = 0; i < input.Length; i++)
            {
                string myInput = input[i].ToString();
                LogHelper.Log(string.Format("{0} Fun[SetParams]: input[{1}] = {2}.", DateTime.Now.ToString(), i, i == 1 ? "******" : input[i]),false);
                if (string.IsNullOrEmpty(myInput))
                {
                    LogHelper.Log(string.Format("{0} Fun[SetParams]: input[{1}] = {2}.", DateTime.Now.ToString(), i, i == 1 ? "******" : input[i]), false);
                    return false;
                }
            }
            clientId = input[0].ToString();
            clientSecret = input[1].ToString();
            redirectUri = input[2].ToString();

            return true; 
        }
        /// <summary>
        /// Get accesstoken by Authorization code.
        /// </summary>
        /// <param name="input">Authorization code</param>
        /// <returns></returns>
        public async Task<object> AccessToken(object[] input)
        {
            Ping pingSender = new Ping();
            pingSender.SendAsync("127.0.0.1", null);
            LogHelper.Log(string.Format("{0} Notice: ----async end.---- ", DateTime.Now.ToString()), false);

            // Credentials are checked before the inputs here, the reverse of ShowContact, so
            // missing credentials give 401 even when the code is empty.
            if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret) || string.IsNullOrEmpty(redirectUri))
            {
                LogHelper.Log(string.Format("{0} Fun[ShowContact] need params, please use Fun[SetParams].", DateTime.Now.ToString()), false);
                return needParams;
            }

            // input[0] is the authorization code and is masked in the log; an empty array passes
            // this loop, then fails on input[0] inside the try and returns an empty string.
            for (int i = 0; i < input.Length; i++)
            {
                string myInput = input[i].ToString();
                LogHelper.Log(string.Format("{0} Fun[AccessToken]: input[{1}] = {2}.", DateTime.Now.ToString(), i, i == 0 ? "******" : input[i]),false);
                if (string.IsNullOrEmpty(myInput))
                {
                    LogHelper.Log(string.Format("{0} Fun[AccessToken]: input[{1}] = {2}.", DateTime.Now.ToString(), i, i == 0 ? "******" : input[i]), false);
                    return errorParams;
                }
            }
            string returnVal = "";
            string url = LoginUrl + "/services/oauth2/token";
            try
            {
                string code = input[0].ToString(); 
                string getTokenResult = GetToken(url, code);
                // The 400 status from the token endpoint is passed straight back to the host.
                if (getTokenResult == MyWebService.expirecode)
                {
                    return MyWebService.expirecode;
                }
                if (!string.IsNullOrEmpty(getTokenResult))
                {
                    // The refresh token leaves only in encrypted form, keyed by DESKey as last set
                    // by GetCode, ShowContact or StoreCallInformation; SetParams alone does not
                    // set it.
                    returnVal = DESEncrypt(authInfo.refresh_token);
                    LogHelper.Log(string.Format("{0} Notice: AccessToken success. ", DateTime.Now.ToString()),false);
                }
            }
            catch (Exception err)
            {
                LogHelper.Log(string.Format("{0} Error: An exception occurs when AccessToken. Reason: {1}", DateTime.Now.ToString(), err.Message),false);
                return "";
            }
            // Empty when GetToken produced no token.
            return returnVal;
        }
        /// <summary>
        /// Clear authorization info, receive no params;
        /// </summary>
        /// <returns></returns>
        public async Task<object> ClearToken()
        {
            Ping pingSender = new Ping();
            pingSender.SendAsync("127.0.0.1", null);
            // Client credentials, DESKey and ContactOperation.version are not touched here.
            authInfo.ClearAuth();
            return null; 
        }
        /// <summary>
        /// Show contact by contactnumber, receive five params.
        /// </summary>
        /// <param name="input">contact info</param>
        /// <returns></returns>
        public async Task<object> ShowContact(object[] input)
        {
            Ping pingSender = new Ping();
            pingSender.SendAsync("127.0.0.1", null);
            LogHelper.Log(string.Format("{0} Notice: ----async end.---- ", DateTime.Now.ToString()), false);

            // Input order: phone number, count of trailing digits to match, an integer that
            // creates a missing contact when above 0, browser path (the only element allowed
            // empty) and the encrypted refresh token (masked).
            for (int i = 0; i < input.Length; i++)
            {
                string myInput = input[i].ToString();
                LogHelper.Log(string.Format("{0} Fun[ShowContact]: input[{1}] = {2}.", DateTime.Now.ToString(), i, i == 4 ? "******" : input[i]), false);
                if (string.IsNullOrEmpty(myInput) && i != 3)
                {
                    LogHelper.Log(string.Format("{0} Fun[ShowContact]: input[{1}] = {2}.", DateTime.Now.ToString(), i, i == 4 ? "******" : input[i]), false);
                    return errorParams;
                }
            }
            if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
            {
                LogHelper.Log(string.Format("{0} Fun[ShowContact] need params, please use Fun[SetParams].", DateTime.Now.ToString()), false);
                return needParams;
            }
            try
            {
                // The number is cut to its last contactNumberLen characters when longer, so
                // 0012345 with a count of 5 becomes 12345; a negative count makes Substring throw
                // into the catch.
                string fromNumber = input[0].ToString();
                // A non-numeric count or flag makes int.Parse throw, which the catch turns into an
                // empty result.
                int contactNumberLen = int.Parse(input[1].ToString());
                bool createContactWhenNotFind = int.Parse(input[2].ToString()) > 0;
                string browserPath = input[3].ToString();

                string refreshToken = input[4].ToString();

                if (clientSecret.Length < 8)
                {
                    LogHelper.Log(string.Format("{0} The length of ClientSecret is at least 8，please checked.", DateTime.Now.ToString()), false);
                    return errorParams;
                }
                // The key must be set before decrypting and must come from the same secret that
                // encrypted the token in AccessToken; a different secret gives an empty refresh
                // token.
                DESKey = clientSecret.Substring(0, 8);
                //Decrypt Refresh token
                LogHelper.Log(string.Format("{0} Notice: DESDecrypt refresh_token.", DateTime.Now.ToString()), false);
                authInfo.refresh_token = DESDecrypt(refreshToken);
                //Check length number;
                string contactNumber = fromNumber.Length > contactNumberLen ? fromNumber.Substring(fromNumber.Length - contactNumberLen) : fromNumber; 

                //get new access_token
                RefreshAccessToken();

                // RefreshAccessToken has already run, so the operation sees the new access token
                // and instance URL; a failed refresh leaves the previous ones in place.
                ContactOperation operate = new ContactOperation(authInfo);
                if(operate!=null)
                {
                    // The URL from ContactOperation.ShowContact is opened in the browser; on
                    // failure it is empty or null and LaunchUrl only logs. The host receives an
                    // empty string whether or not a page opened.
                    LaunchUrl(operate.ShowContact(contactNumber, createContactWhenNotFind), browserPath);  
                }
                else
                {
                    LogHelper.Log(string.Format("{0} Out of memory: new ContactOperation failed.", DateTime.Now.ToString()), false);
                }
            }
            catch (Exception err)
            {
                LogHelper.Log(string.Format("{0} Error: New ShowContact an exception occurs. Reason: {1}", DateTime.Now.ToString(), err.Message), false);
                return "";
            }
            return "";
        }
        /// <summary>
        /// StoreCallInformation to salesforce, receive 7 params.
        /// </summary>
        /// <param name="input">call infomation</param>
        /// <returns></returns>
        public async Task<object> StoreCallInformation(object[] input)
        {
            Ping pingSender = new Ping();
            pingSender.SendAsync("127.0.0.1", null);
            LogHelper.Log(string.Format("{0} Notice: ----async end.---- ", DateTime.Now.ToString()), false);

            // Input order: phone number, trailing digit count, call type, call state, start, end
            // and the encrypted refresh token (masked); every element must be non-empty.
            for (int i = 0; i < input.Length; i++)
            {
                string myInput = input[i].ToString();
                LogHelper.Log(string.Format("{0} Fun[StoreCallInformation]: input[{1}] = {2}.", DateTime.Now.ToString(), i, i == 6 ? "******" : input[i]), false);
                if (string.IsNullOrEmpty(myInput))
                {
                    LogHelper.Log(string.Format("{0} Fun[StoreCallInformation]: input[{1}] = {2}.", DateTime.Now.ToString(), i, i == 6 ? "******" : input[i]), false);
                    return errorParams;
                }
            }
            if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
            {
                LogHelper.Log(string.Format("{0} Fun[StoreCallInformation] need params, please use Fun[SetParams].", DateTime.Now.ToString()), false);
                return needParams;
            }
            try
            {
                string fromNumber = input[0].ToString();
                int contactNumberLen = int.Parse(input[1].ToString());
                string call_type = input[2].ToString();
                string call_state = input[3].ToString();
                DateTime? call_start = convertToDateTime(input[4].ToString());
                DateTime? call_end = convertToDateTime(input[5].ToString()); 
                DateTime now = DateTime.Now;
                // If either time fails to parse, both become the same current time, so the stored
                // duration is 0 minutes rather than a mix of parsed and current values.
                DateTime myCall_start = (call_start == null || call_end == null) ? now : (DateTime)call_start;
                DateTime myCall_end = (call_start == null || call_end == null) ? now : (DateTime)call_end;
                //Check length number;
                string contactNumber = fromNumber.Length > contactNumberLen ? fromNumber.Substring(fromNumber.Length - contactNumberLen) : fromNumber; 
                string refreshToken = input[6].ToString();

                if (clientSecret.Length < 8)
                {
                    LogHelper.Log(string.Format("{0} Error: The length of ClientSecret is at least 8，please checked.", DateTime.Now.ToString()), false);
                    return errorParams;
                }
                // Same key rule as ShowContact: the secret must match the one used in AccessToken,
                // or decryption gives an empty refresh token.
                DESKey = clientSecret.Substring(0, 8);
                if (!string.IsNullOrEmpty(refreshToken))
                {
                    //Decrypt Refresh token
                    LogHelper.Log(string.Format("{0} Notice: DESDecrypt refresh_token.", DateTime.Now.ToString()), false);
                    authInfo.refresh_token = DESDecrypt(refreshToken);
                }

                RefreshAccessToken();

                ContactOperation operate = new ContactOperation(authInfo);
                if(operate!=null)
                {
                    // The bool result is not checked, so the host receives an empty string here
                    // whether or not the call was stored.
                    operate.StoreCallInformation(contactNumber, call_type, call_state, myCall_start, myCall_end);
                }
                else
                {
                    LogHelper.Log(string.Format("{0} Out of memory: new ContactOperation failed.", DateTime.Now.ToString()), false); 
                }
            }
            catch (Exception err)
            {
                LogHelper.Log(string.Format("{0} Error: New StoreCallInformation an exception occurs. Reason: {1}", DateTime.Now.ToString(), err.Message), false);
                return "";
            }

            return "";
        }

        #endregion
    }
}
