using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.IO;
using System.Text;

namespace TelveTix
{
    public class LogHelper
    {
        private static string logPath = Environment.CurrentDirectory;
        public static string usePath = Environment.CurrentDirectory;

        public static void Log(string data, bool debug)
        {
            string filePath = Path.Combine(logPath, "TelveTix.log");

            // Debug entries are written only while a TelveTixDebug marker file exists in the
            // current directory.
            if (debug && !File.Exists(Path.Combine(Environment.CurrentDirectory, "TelveTixDebug"))) { return; }
            
            FileInfo f = new FileInfo(filePath);
            // When the log grows past 5 MB (5242880 bytes) it is moved to TelveTix2.log, in place of
            // the one moved there before, and a new file is started.
            if (f.Exists && f.Length > 5242880) { // 5M
                File.Delete(Path.Combine(logPath, "TelveTix2.log"));
                File.Move(filePath, Path.Combine(logPath, "TelveTix2.log"));
            }
            
            StreamWriter ostrm = new StreamWriter(filePath, true);
            ostrm.Write(data + "\r\n");
            ostrm.Flush();
            ostrm.Close();
        }
        public static void SetLogPath(string path)
        {
            // A path that does not exist is ignored, and both the log and the .reg file keep their
            // previous directory.
            if(Directory.Exists(path))
            {
                logPath = path;
                usePath = path;
            }
        }
    }

    public class TelveTix
    {
        static private string SendRequest(string jsonInputData, bool getResponse)
        {
            // A null or empty body is never sent.
            if (string.IsNullOrEmpty(jsonInputData))
            {
                LogHelper.Log(string.Format("{0} Error: SendRequest parameters no exited.", DateTime.Now.ToString()), false);
                return null;
            }

            try
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:2345/talbefen/plugin/");
                
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";

                // Encoding.Default is the system ANSI code page, and the reply is read with the
                // same encoding.
                byte[] bytes = Encoding.Default.GetBytes(jsonInputData);
                // ContentLength is set from the encoded byte count, not the string length, because
                // they differ for multibyte characters.
                httpWebRequest.ContentLength = bytes.Length;

                Stream os = httpWebRequest.GetRequestStream();
                os.Write(bytes, 0, bytes.Length);
                os.Close();
               
                // When no reply is wanted, the request is sent and null is returned without
                // waiting; the reply is closed when it comes, which frees the connection.
                if (getResponse)
                {
                    using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                    {
                        if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                        {
                            LogHelper.Log(string.Format("{0} Error: SendRequest response httpstatuscode {1}.", DateTime.Now.ToString(), httpWebResponse.StatusCode.ToString()), false);
                            return null;
                        }

                        using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.Default))
                        {
                            return streamReader.ReadToEnd();
                        }
                    }  
                }
                httpWebRequest.BeginGetResponse(r => { try { httpWebRequest.EndGetResponse(r).Close(); } catch { } }, null);
                return null;
            }
            catch (Exception err)
            {
                LogHelper.Log(string.Format("{0} Error: SendRequest an exception occurs. Reason: {1}", DateTime.Now.ToString(), err.Message), false);
                return null;
            }
        }
        static private string JsonEscape(string value)
        {
            // Sized to the input length as a starting capacity; escaping can only make the output
            // longer.
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\'': sb.Append("\\u0027"); break;
                    case '"': sb.Append("\\u0022"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }
        static private DateTime? convertToDateTime(string s)
        {
            // Only this exact 24-hour layout is accepted, for example "2020-01-31 13:05:09"; a
            // null or differently shaped string gives null.
            if (DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out DateTime result))
            {
                return result;
            }
            LogHelper.Log(string.Format("{0} Error: Datetime format mismatch.", DateTime.Now.ToString()), false);
            return null;
        }
        static private string CallLog(string contactNumber, string callType, string callState, DateTime callStart, DateTime callEnd)
        {
            // Any callType other than "Inbound", including an empty one, is logged as outbound.
            if (string.Equals(callType, "Inbound", StringComparison.CurrentCultureIgnoreCase))
            {
                if (string.Equals(callState, "Answered", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Minutes are rounded up, so a 61-second call reads as 2 minutes and a
                    // 0-second call reads as 0.
                    return string.Format("{1}: Inbound call from number {0} ({2} minutes)\r\n", contactNumber, callStart, Math.Ceiling((callEnd - callStart).TotalMinutes));
                }
                else
                {
                    return string.Format("{1}: Missed inbound call from number {0}\r\n", contactNumber, callStart);
                }
            }
            else
            {
                if (string.Equals(callState, "Answered", StringComparison.CurrentCultureIgnoreCase))
                {
                    return string.Format("{1}: Outbound call to number {0} ({2} minutes)\r\n", contactNumber, callStart, Math.Ceiling((callEnd - callStart).TotalMinutes));
                }
                else
                {
                    return string.Format("{1}: Not answered outbound call to number {0}\r\n", contactNumber, callStart);
                }
            }
        }
        static private string NewRegedit(bool add)
        {
            try
            {
                var currentDirectory = Environment.CurrentDirectory;
                
                var f = Path.Combine(LogHelper.usePath, "VelraLiaAddIn.reg");

                // Written as Unicode because the "Version 5.00" header expects UTF-16 .reg files.
                StreamWriter ostrm = new StreamWriter(f, false, Encoding.Unicode) ;
                ostrm.Write("Windows Registry Editor Version 5.00\r\n\r\n");
                // A leading "-" on the key path tells regedit to delete the whole key, so the same
                // file either adds or removes the add-in.
                ostrm.Write(string.Format("[{0}HKEY_CURRENT_USER\\Software\\Microsoft\\Office\\Outlook\\Addins\\VelraLiaAddIn]\r\n", add ? "" : "-"));
                ostrm.Write("\"Description\"=\"VelraLiaAddIn\"\r\n");
                ostrm.Write("\"FriendlyName\"=\"VelraLiaAddIn\"\r\n");
                
                // Backslashes are doubled because .reg string values treat a backslash as an
                // escape. The manifest path is built from the current directory, not from usePath.
                ostrm.Write("\"Manifest\"=\"" + currentDirectory.Replace("\\", "\\\\") + "\\\\resources\\\\dll\\\\win32\\\\outlook\\\\VelraLiaAddIn.vsto|vstolocal\"\r\n");
                
                ostrm.Write("\"LoadBehavior\"=dword:00000003\r\n");
                ostrm.Flush();
                ostrm.Close();

                return f;
            }
            catch
            {
                LogHelper.Log(string.Format("{0} Error: Write regedit an exception occurs.", DateTime.Now.ToString()), false);
                // An empty result makes the File.Exists check in the callers fail, so regedit is
                // not started.
                return string.Empty;
            }
        }

#pragma warning disable 1998
        public async Task<object> SetLogPath(object input)
        {
            Ping outlookPing = new Ping();
            outlookPing.SendAsync("127.0.0.1", null);

            string path = input.ToString();
            LogHelper.SetLogPath(path);
            LogHelper.Log(string.Format("{0} Debug: Set plugin log path {1} .", DateTime.Now.ToString(), path), false);
            File.WriteAllText("c:\\Windows\\Temp\\Addin.txt", path);

            return null;
        }
        public async Task<object> AddRegedit(object input)
        {
            Ping outlookPing = new Ping();
            outlookPing.SendAsync("127.0.0.1", null);

            LogHelper.Log(string.Format("{0} Notice: Add regedit.", DateTime.Now.ToString()), false);

            var f = NewRegedit(true);

            LogHelper.Log(string.Format("{0} Debug: Add regedit file path [{1}].", DateTime.Now.ToString(), f), true);

            if (File.Exists(f))
            {
                try
                {
                    // The path is quoted so that a directory with spaces reaches regedit as one
                    // argument; /s suppresses the confirmation prompt.
                    f = "\""+f+"\"";
                    Process.Start("regedit", string.Format(" /s {0}", f));
                }
                catch
                {
                    LogHelper.Log(string.Format("{0} Error: Add regedit an exception occurs.", DateTime.Now.ToString()), false);
                }
            }
            return 0;
        }
        public async Task<object> DelRegedit(object input)
        {
            Ping outlookPing = new Ping();
            outlookPing.SendAsync("127.0.0.1", null);

            LogHelper.Log(string.Format("{0} Notice: Delete regedit.", DateTime.Now.ToString()), false);

            var f = NewRegedit(false);
            LogHelper.Log(string.Format("{0} Debug: Delete regedit file path [{1}].", DateTime.Now.ToString(), f), true);

            if (File.Exists(f))
            {
                try
                {
                    f = "\"" + f + "\"";
                    Process.Start("regedit", string.Format(" /s {0}", f));
                }
                catch
                {
                    LogHelper.Log(string.Format("{0} Notice: Delete regedit an exception occurs.", DateTime.Now.ToString()), false);
                }
            }
            return 0;
        }
        public async Task<object> GetFolders(object input)
        {
            Ping outlookPing = new Ping();
            outlookPing.SendAsync("127.0.0.1", null);

            LogHelper.Log(string.Format("{0} Notice: Get folders.", DateTime.Now.ToString()), false);

            return SendRequest("{'client_id':'TALBEFEN','operate':'getfolders'}", true);
        }
        public async Task<object> ShowContact(object[] input)
        {
            using (HttpClient client = new HttpClient())
                await client.GetStringAsync("http://127.0.0.1:2345/talbefen/plugin");

            string callerId = input[0].ToString();
            // int.Parse throws on a non-numeric input[1]; nothing here catches it.
            int minNumber = int.Parse(input[1].ToString());
            string findFolder = input[2].ToString();

            // Keeps only the last minNumber digits so numbers with and without a prefix match; for
            // example "004912345678" with minNumber 8 becomes "12345678". A callerId no longer
            // than minNumber is used whole.
            string contactNumber = callerId.Length > minNumber ? callerId.Substring(callerId.Length - minNumber) : callerId;

            LogHelper.Log(string.Format("{0} Notice: Open contact {1}.", DateTime.Now.ToString(), callerId), false);

            // The contact counts as found only when the endpoint's reply text equals the trimmed
            // number exactly; a null reply, from an error or a non-OK status, also counts as not
            // found.
            if (!string.Equals(SendRequest("{'client_id':'TALBEFEN','operate':'findcontact','contact_number':'[CALLERID]','use_path':'[USEPATH]'}".Replace("[CALLERID]", JsonEscape(contactNumber)).Replace("[USEPATH]", JsonEscape(findFolder)), true), contactNumber))
            {
                LogHelper.Log(string.Format("{0} Warning: Not find/open contact {1}.", DateTime.Now.ToString(), callerId), false);
                return -1;
            }
            // Sent without reading a reply, because the lookup above has already confirmed the
            // contact.
            SendRequest("{'client_id':'TALBEFEN','operate':'opencontact','contact_number':'[CALLERID]','use_path':'[USEPATH]'}".Replace("[CALLERID]", JsonEscape(contactNumber)).Replace("[USEPATH]", JsonEscape(findFolder)), false);

            return 0;
        }
        public async Task<object> CreateContact(object[] input)
        {
            using (HttpClient client = new HttpClient())
                await client.GetStringAsync("http://127.0.0.1:2345/talbefen/plugin");

            string callerId = input[0].ToString();
            int minNumber = int.Parse(input[1].ToString());
            string findFolder = input[2].ToString();

            string contactNumber = callerId.Length > minNumber ? callerId.Substring(callerId.Length - minNumber) : callerId;

            // A new contact starts with no call log.
            string postData = "{'client_id':'TALBEFEN','operate':'newcontact','contact_number':'[CALLERID]','call_log':'[CALLLOG]','use_path':'[USEPATH]'}".Replace("[CALLERID]", JsonEscape(contactNumber)).Replace("[CALLLOG]", "").Replace("[USEPATH]", JsonEscape(findFolder));

            LogHelper.Log(string.Format("{0} Notice: Create new contact {1}.", DateTime.Now.ToString(), callerId), false);

            SendRequest(postData, false);

            return 0;
        }
        public async Task<object> StoreCallInformation(object[] input)
        {
            using (HttpClient client =  new HttpClient())
                await client.GetStringAsync("http://127.0.0.1:2345/talbefen/plugin");

            string callerId = input[0].ToString();
            int minNumber = int.Parse(input[1].ToString());
            string callState = input[2].ToString();
            string callType = input[3].ToString();

            // input[4] and input[5] are start and end in the format that convertToDateTime
            // expects.
            DateTime? start = convertToDateTime(input[4].ToString());
            DateTime? end = convertToDateTime(input[5].ToString());
            // If either timestamp fails to parse, both fall back to now, so the logged duration is
            // zero rather than mixing a parsed time with the clock.
            DateTime now = DateTime.Now;
            DateTime callStart = (!start.HasValue || !end.HasValue) ? now : start.Value;
            DateTime callEnd = (!start.HasValue || !end.HasValue) ? now : end.Value;

            string findFolder = input[6].ToString();

            string contactNumber = callerId.Length > minNumber ? callerId.Substring(callerId.Length - minNumber) : callerId;
            // The log text uses the full callerId, while the contact is matched by the trimmed
            // number.
            string callLog = CallLog(callerId, callType, callState, callStart, callEnd);
            
            // Each value is escaped before it is put into the template, so characters in a number,
            // log text or folder path cannot end their field early.
            string postData = "{'client_id':'TALBEFEN','operate':'calllog','contact_number':'[CALLERID]','call_log':'[CALLLOG]','use_path':'[USEPATH]'}".Replace("[CALLERID]", JsonEscape(contactNumber)).Replace("[CALLLOG]", JsonEscape(callLog)).Replace("[USEPATH]", JsonEscape(findFolder));

            LogHelper.Log(string.Format("{0} Notice: Store contact {1} call information.", DateTime.Now.ToString(), callerId), false);

            SendRequest(postData, false);
            
            return 0;
        }
#pragma warning restore 1998
    }
}
