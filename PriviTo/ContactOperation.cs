/*
 * Reads and updates Salesforce Contact records through the REST API, using the access token and
 * instance URL held in the AuthJson it is given. The static version field is filled by GetVersion
 * and must be set before any versioned URL is built, which is why ShowContact and
 * StoreCallInformation fetch it when it is empty. FindContact is the shared lookup: it returns the
 * first matching record as its id and description joined by '&', and the public methods split that
 * string. ShowContact turns a found or newly created record into a browser URL, and
 * StoreCallInformation prepends a call summary line to the record's description.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Dynamic;

namespace PriviTo
{
    class ContactOperation
    {
        /// <summary>
        /// Shared by every instance and also assigned by PriviTo after login; empty means the
        /// version has not been fetched yet.
        /// </summary>
        public static string version = "";
        AuthJson authInfo = new AuthJson();
        /// <summary>
        /// Constrctor function.
        /// </summary>
        /// <param name="_authInfo"></param>
        public ContactOperation(AuthJson _authInfo)
        {
            authInfo = _authInfo;
        }
        /// <summary>
        /// Get the version that Salesforce support.
        /// </summary>
        /// <returns></returns>
        public string GetVersion()
        {
            string response = "";
            try
            {
                string tokenUrl = authInfo.instance_url + "/services/data";
                response = MyWebService.HttpGet(tokenUrl);
                if (!string.IsNullOrEmpty(response))
                {
                    // The reply is expected to be a JSON array of version objects, and the version
                    // string of its last entry is taken. A non-array reply makes jarray null and
                    // an empty array makes last -1; either throws into the catch and leaves
                    // version unchanged.
                    var jarray = JsonConvert.DeserializeObject(response) as JArray;
                    int last = jarray.Count-1;
                    version = jarray[last]["version"].ToString();
                }
            }
            catch (Exception err)
            {
                LogHelper.Log(string.Format("{0} Error: GetVersion an exception occurs. Reason: {1}", DateTime.Now.ToString(), err.Message), false);
            } 
            // On failure this returns whatever version already held, which may be empty.
            return version;
        }
        /// <summary>
        /// Find the Contact.
        /// </summary>
        /// <param name="contactNumber"></param>
        /// <returns></returns>
        string FindContact(string contactNumber)
        {
            try
            {
                // Backslashes and single quotes are escaped so the number stays inside the quoted
                // SOQL literal, then the whole value is URI-escaped for the query string.
                string safeNumber = Uri.EscapeDataString((contactNumber ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'"));
                // %25 is the URL-encoded percent sign, so the server sees LIKE '%number%' and
                // matches the number anywhere in phone or mobilephone; for example 12345 also
                // matches a stored 0012345 or 123456.
                string getResult = MyWebService.HttpGet(authInfo.instance_url + string.Format("/services/data/v{0}/query/?q=select name,phone,description from Contact where phone like '%25{1}%25' or mobilephone like '%25{2}%25'", version, safeNumber, safeNumber), authInfo.access_token);
                if (!string.IsNullOrEmpty(getResult))
                {
                    JObject jsonObject = JsonConvert.DeserializeObject(getResult) as JObject;
                    string total = jsonObject["totalSize"].ToString();
                    string done = jsonObject["done"].ToString();
                    // totalSize arrives as a JSON number, so zero prints as "0"; no match logs a
                    // warning and returns empty.
                    if (total == "0")
                    {
                        LogHelper.Log(string.Format("{0} Warning: Not find contact [{1}].", DateTime.Now.ToString(), contactNumber), false);
                        return string.Empty;
                    }

                    // Only the first record is used when several match. The id is the last path
                    // segment of the record's attributes URL: for a URL ending in /Contact/abc,
                    // index points just past the last slash and the id is abc.
                    int index = jsonObject["records"][0]["attributes"]["url"].ToString().LastIndexOf('/')+1;
                    string recordID = jsonObject["records"][0]["attributes"]["url"].ToString().Substring(index);
                    string description = jsonObject["records"][0]["Description"].ToString();

                    // Callers split at the first '&', so an '&' inside the description stays in
                    // the description part.
                    return recordID + "&" + description;
                }
            }
            catch (Exception err)
            {
                LogHelper.Log(string.Format("{0} Error: Find contact [{1}] an exception occurs. Reason: {2}", DateTime.Now.ToString(), contactNumber, err.Message), false);
            } 
            return string.Empty;
        }
        /// <summary>
        /// Create new contact by post.
        /// </summary>
        /// <param name="contactNumber"></param>
        /// <returns></returns>
        public string CreateNewContact(string contactNumber)
        {
            try
            {
                // The [version] placeholder is replaced with the static version, so version must
                // already be set for a valid URL.
                string postContactUrl = authInfo.instance_url + "/services/data/v[version]/sobjects/contact/".Replace("[version]", version);
                // The last name is a fixed placeholder; only the phone number comes from the
                // caller.
                string httpbody = JsonConvert.SerializeObject(new ContactJson
                {
                    lastname = "Edit Last Name",
                    mobilephone = contactNumber
                });
                string response = MyWebService.HttpPost(postContactUrl, httpbody, authInfo.access_token);
                LogHelper.Log(string.Format("{0} Notice: Create new contact httpreponse: {1} .", DateTime.Now.ToString(), response), false);
                // HttpPost returns expirecode on status 400 and an empty string on other failures;
                // both mean no record was created.
                if (!string.IsNullOrEmpty(response) && response != MyWebService.expirecode)
                {
                    JObject jsonObject = JsonConvert.DeserializeObject(response) as JObject;
                    string success = jsonObject["success"].ToString();
                    string recordID = jsonObject["id"].ToString();
                    // Json.NET prints a JSON true as "True", hence the case-insensitive
                    // comparison.
                    if (string.Equals(success, "true", StringComparison.OrdinalIgnoreCase))
                    {
                        LogHelper.Log(string.Format("{0} Notice: Create new contact {1} success.", DateTime.Now.ToString(), contactNumber), false);
                        return recordID; 
                    }
                }
            }
            catch (Exception err)
            {
                LogHelper.Log(string.Format("{0} Error: Create new contact [{1}] an exception occurs. Reason: {2}", DateTime.Now.ToString(), contactNumber, err.Message), false);
            }
            return string.Empty;
        }
        /// <summary>
        /// Show a contact.
        /// </summary>
        /// <param name="contactNumber"></param>
        /// <param name="createIfNotFound"></param>
        /// <returns></returns>
        public string ShowContact(string contactNumber, bool createIfNotFound)
        {
            // An empty number returns null rather than the empty string that other failures
            // return; LaunchUrl treats both as a failed launch.
            if (string.IsNullOrEmpty(contactNumber))
            {
                LogHelper.Log(string.Format("{0} Error: Contact is empty.", DateTime.Now.ToString(), contactNumber), false);
                return null; 
            }
            // The versioned query URLs depend on the static version, so it is fetched once while
            // still empty.
            if (string.IsNullOrEmpty(version))
            {
                GetVersion();
            }
            string recordID = "";
            LogHelper.Log(string.Format("{0} Notice: open contact {1}.", DateTime.Now.ToString(), contactNumber), false);

            string findResult = FindContact(contactNumber);
            if (!string.IsNullOrEmpty(findResult))
            {
                recordID = findResult.Substring(0, findResult.IndexOf('&'));
            }
            // Not found: either create a contact, whose id is itself empty if creation fails, or
            // stop without a URL.
            if (string.IsNullOrEmpty(findResult))
            {
                if (createIfNotFound)
                {
                    recordID = CreateNewContact(contactNumber);
                }
                else
                {
                    LogHelper.Log(string.Format("{0} Error: Open contact {1} failed.", DateTime.Now.ToString(), contactNumber), false);
                    return string.Empty;
                }
            }
            if (!string.IsNullOrEmpty(recordID))
            {
                string instance_url = authInfo.instance_url;
                int hostEnd = instance_url.IndexOf("/", 8);
                string baseUrl = instance_url.Substring(0, hostEnd == -1 ? instance_url.Length : hostEnd).Replace("-api.salesforce.com", ".salesforce.com");
                return baseUrl + "/" + recordID + "/e";
            }
            LogHelper.Log(string.Format("{0} Error: Create contact {1} failed.", DateTime.Now.ToString(), contactNumber), false);
            return string.Empty; 
        }

        /// <summary>
        /// Stroe call information.
        /// </summary>
        /// <param name="contactNumber"></param>
        /// <param name="callType"></param>
        /// <param name="callState"></param>
        /// <param name="callStart"></param>
        /// <param name="callEnd"></param>
        /// <returns></returns>
        public bool StoreCallInformation(string contactNumber, string callType, string callState, DateTime callStart, DateTime callEnd)
        {
            LogHelper.Log(string.Format("{0} Notice: Store contact [{1}] call info.", DateTime.Now.ToString(), contactNumber), false); 
            if (string.IsNullOrEmpty(version))
            {
                GetVersion();
            }
            string findResult = FindContact(contactNumber);
            DescriptionJson description = new DescriptionJson();
            // Without a matching contact nothing is stored, and the method returns false.
            if (string.IsNullOrEmpty(findResult))
            {
                LogHelper.Log(string.Format("{0} Warning: Not find contact {1} before store call info.", DateTime.Now.ToString(), contactNumber), false);
            }
            else
            {
                string recordID = findResult.Substring(0, findResult.IndexOf('&'));
                string oldDescription = findResult.Substring(findResult.IndexOf('&') + 1);
                try
                {
                    // Four cases: any type other than Inbound counts as outbound, and any state
                    // other than Answered counts as missed or not answered. Answered calls report
                    // minutes rounded up, so a call lasting 130 seconds is 2.17 minutes and shows
                    // as 3, while equal start and end give 0. The start time is formatted with the
                    // current culture.
                    string newCallInfo = 
                        (string.Equals(callType, "Inbound", StringComparison.CurrentCultureIgnoreCase)) ?
                        (string.Equals(callState, "Answered", StringComparison.CurrentCultureIgnoreCase)) ?
                        string.Format("{1}: Inbound call from number {0} ({2} minutes)\r\n", contactNumber, callStart, Math.Ceiling((callEnd - callStart).TotalMinutes))
                        : string.Format("{1}: Missed inbound call from number {0}\r\n", contactNumber, callStart)
                        : (string.Equals(callState, "Answered", StringComparison.CurrentCultureIgnoreCase)) ?
                        string.Format("{1}: Outbound call to number {0} ({2} minutes)\r\n", contactNumber, callStart, Math.Ceiling((callEnd - callStart).TotalMinutes))
                        : string.Format("{1}: Not answered outbound call to number {0}\r\n", contactNumber, callStart);

                    // _HttpMethod=PATCH asks the server to treat this POST as a PATCH update of
                    // the contact.
                    string storeUrl = authInfo.instance_url + string.Format("/services/data/v{0}/sobjects/contact/{1}?_HttpMethod=PATCH", version, recordID);

                    // The new line goes in front, so the description lists calls newest first.
                    description.Description = newCallInfo + oldDescription;
                    var httpbody = JsonConvert.SerializeObject(description);
                    // True for any reply other than expirecode, which includes the empty string
                    // HttpPost returns on other failures.
                    return MyWebService.HttpPost(storeUrl, httpbody, authInfo.access_token) != MyWebService.expirecode;
                }
                catch (Exception err)
                {
                    LogHelper.Log(string.Format("{0} Error: Store contact [{1}] call info an exception occurs. Reason:{2}", DateTime.Now.ToString(), contactNumber, err.Message), false);
                }
            }
            return false; 
        }
    }
}
