/*
 * Wraps HttpWebRequest for the plugin's GET and POST calls, returning response bodies as strings
 * and turning HTTP failures into sentinel strings instead of exceptions. GET failures yield an
 * empty string; POST failures yield the expirecode value when the server answered with status 400
 * and an empty string otherwise. Both methods set process-wide TLS settings on every call and add
 * a bearer Authorization header only when a token is given. Exceptions other than WebException,
 * such as those from a malformed URL or a null POST body, are not caught and reach the caller.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Net;
using System.IO;

namespace PriviTo
{
    static class MyWebService
    {
        /// <summary>
        /// Http error code when access_token expired.
        /// </summary>
        public static string expirecode = "400";

        /// <summary>
        /// Http Get
        /// </summary>
        /// <param name="url"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string HttpGet(string url, string token)
        {
            string retStr = "";

            try
            {
                // ServicePointManager.SecurityProtocol is static, so this assignment affects every
                // later request in the process, not only this one.
                ServicePointManager.SecurityProtocol =  SecurityProtocolType.Tls  |                   // .NET 4.5
                                                        SecurityProtocolType.Tls11 |                  // .NET 4.5 
                                                        SecurityProtocolType.Tls12;                   // .NET 4.5 

                LogHelper.Log(string.Format("{0} Get requestion url: {1}. ", DateTime.Now.ToString(), url),false);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.ContentType = "application/x-www-form-urlencoded";
                req.Method = "get";
                // Milliseconds: after 60 seconds GetResponse throws a WebException, which the
                // catch turns into an empty string.
                req.Timeout = 60000;
                ServicePointManager.DefaultConnectionLimit = 50;
                if (!string.IsNullOrEmpty(token))
                {
                    req.Headers["Authorization"] = "Bearer " + token;
                }
                LogHelper.Log(string.Format("{0} Notice: ----Get response before ----. ", DateTime.Now.ToString()), false);
                // GetResponse throws WebException for 4xx and 5xx statuses, so only success codes
                // reach this block; of those, only 200 has its body read, and any other returns
                // the empty initial value.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    LogHelper.Log(string.Format("{0} Notice: ----Get response after ----. ", DateTime.Now.ToString()), false);
                    if (resp.StatusCode == HttpStatusCode.OK)
                    {
                        using (Stream respStream = resp.GetResponseStream())
                        {
                            LogHelper.Log(string.Format("{0} Notice: ----Get response Stream after ----. ", DateTime.Now.ToString()), false);
                            StreamReader sr = new StreamReader(respStream);
                            retStr = sr.ReadToEnd();
                            LogHelper.Log(string.Format("{0} Get Response Text: {1}. ", DateTime.Now.ToString(), retStr),false);
                        }
                    }
                }
            }
            catch (WebException err)
            {
                // err.Response is null when there was no HTTP reply, such as on a timeout or a
                // name lookup failure, so the status is logged as empty.
                string sCode = err.Response is HttpWebResponse errResponse ? ((int)errResponse.StatusCode).ToString() : "";
                LogHelper.Log(string.Format("{0} Error: An exception occurred when GET. Reason: {1} statuscode:{2}", DateTime.Now.ToString(), err.Message,sCode), false);
                return "";
            }
            return retStr;
        }
        /// <summary>
        /// Http Get
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string HttpGet(string url)
        {
            // A null token means no Authorization header is added.
            return HttpGet(url, null);
        }
        /// <summary>
        /// Http Post
        /// </summary>
        /// <param name="url"></param>
        /// <param name="httpbody"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string HttpPost(string url, string httpbody, string token)
        {
            string retStr = "";
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |                   // .NET 4.5
                                                        SecurityProtocolType.Tls11 |                  // .NET 4.5
                                                        SecurityProtocolType.Tls12;                   // .NET 4.5

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Accept = "application/json";
                req.Method = "POST";
                req.Timeout = 60000;
                
                // With a token the body is sent as JSON for the REST API; without one it is
                // form-encoded, as the OAuth token requests in PriviTo send it.
                if (!string.IsNullOrEmpty(token))
                {
                    req.ContentType = "application/json;";
                    req.Headers["Authorization"] = "Bearer " + token;
                }
                else
                {
                    req.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                }
                LogHelper.Log(string.Format("{0} Post Request Url: {1}. ", DateTime.Now.ToString(), url), false);
                LogHelper.Log(string.Format("{0} Post Request Body length: {1}. ", DateTime.Now.ToString(), (httpbody ?? string.Empty).Length),false);

                // ContentLength must be the UTF-8 byte count, not the character count; a null body
                // throws ArgumentNullException here, outside the WebException catch.
                byte[] data = Encoding.UTF8.GetBytes(httpbody);
                req.ContentLength = data.Length;
                using (Stream stream = req.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                // Unlike HttpGet, any status that GetResponse returns without throwing has its
                // body read.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    LogHelper.Log(string.Format("{0} Post Response Text: {1}. ", DateTime.Now.ToString(), retStr), false);
                    using (Stream respStream = resp.GetResponseStream())
                    {
                        retStr = new StreamReader(respStream).ReadToEnd();
                    }
                }
            }
            catch (WebException err)
            {
                string sCode = err.Response is HttpWebResponse errResponse ? ((int)errResponse.StatusCode).ToString() : "";
                LogHelper.Log(string.Format("{0} Error: An exception occurred when POST. Reason: {1}, statuscode: {2}", DateTime.Now.ToString(), err.Message, sCode), false);
                // Only status 400 is reported to the caller; any other failed status falls through
                // to the empty retStr, so a 401 gives an empty string.
                if (sCode == expirecode)
                {
                    return sCode;
                }
            }
            return retStr;
        }
        /// <summary>
        /// Http Post
        /// </summary>
        /// <param name="url"></param>
        /// <param name="httpbody"></param>
        /// <returns></returns>
        public static string HttpPost(string url, string httpbody)
        {
            // A null token selects the form-encoded content type and omits the Authorization
            // header.
            return HttpPost(url, httpbody, null);
        }
    }
}
