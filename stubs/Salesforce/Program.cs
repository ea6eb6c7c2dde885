// Stand-in for the Salesforce login server and REST API, which can't be reached here: the OAuth
// code flow and the contact calls that PriviTo makes, on 127.0.0.1, with contacts in memory.
//   Salesforce PORT ["NAME=PHONE" ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

static class Program
{
    class Contact
    {
        public string Id, Name, Phone, MobilePhone, Description = "";

        public override string ToString()
        {
            return Id + " " + Name + " (" + (Phone ?? MobilePhone) + "), description: " + JsonConvert.ToString(Description);
        }
    }

    static int lastId;

    static void Main(string[] args)
    {
        string baseUrl = "http://127.0.0.1:" + args[0];
        var contacts = args.Skip(1).Select(arg => arg.Split(new[] { '=' }, 2))
            .Select(pair => new Contact { Id = NewId(), Name = pair[0], Phone = pair[1] }).ToList();
        var codes = new Dictionary<string, string>();
        var refreshTokens = new Dictionary<string, string>();
        var accessTokens = new HashSet<string>();
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl + "/");
        listener.Start();
        Console.WriteLine("Salesforce stand-in on " + baseUrl + ", contacts: " + string.Join("; ", contacts));
        while (true)
        {
            var context = listener.GetContext();
            var request = context.Request;
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            Console.WriteLine(request.HttpMethod + " " + request.RawUrl);
            int status = 200;
            object answer = null;
            Match match;
            // Unlike Salesforce, which first shows a login page, this stub hands out a code and
            // redirects at once, and it passes back no state parameter.
            if (path == "/services/oauth2/authorize")
            {
                var query = request.QueryString;
                if (query["response_type"] == "code" && !string.IsNullOrEmpty(query["client_id"]) && !string.IsNullOrEmpty(query["redirect_uri"]))
                {
                    var code = NewToken();
                    codes[code] = query["client_id"] + " " + query["redirect_uri"];
                    status = 302;
                    context.Response.Headers["Location"] = query["redirect_uri"] + "?code=" + Uri.EscapeDataString(code);
                }
                else
                {
                    status = 400;
                    answer = OAuthError("invalid_request", "response_type, client_id and redirect_uri are needed");
                }
            }
            else if (path == "/services/oauth2/token" && request.HttpMethod == "POST")
            {
                var form = HttpUtility.ParseQueryString(body);
                string client, code = form["code"] ?? "", refresh = form["refresh_token"] ?? "";
                if (form["grant_type"] == "authorization_code" && codes.TryGetValue(code, out client) && client == form["client_id"] + " " + form["redirect_uri"])
                {
                    codes.Remove(code);
                    var accessToken = NewToken();
                    var refreshToken = NewToken();
                    accessTokens.Add(accessToken);
                    refreshTokens[refreshToken] = form["client_id"];
                    answer = new { access_token = accessToken, refresh_token = refreshToken, instance_url = baseUrl, token_type = "Bearer" };
                    Console.WriteLine("signed in client " + form["client_id"]);
                }
                else if (form["grant_type"] == "refresh_token" && refreshTokens.TryGetValue(refresh, out client) && client == form["client_id"])
                {
                    var accessToken = NewToken();
                    accessTokens.Add(accessToken);
                    answer = new { access_token = accessToken, instance_url = baseUrl, token_type = "Bearer" };
                    Console.WriteLine("refreshed the access token of client " + client);
                }
                else
                {
                    status = 400;
                    answer = OAuthError("invalid_grant", "the grant is unknown, used or for another client");
                }
            }
            else if (path == "/services/data")
            {
                answer = new[] { "58.0", "59.0", "60.0" }.Select(v => new { label = "v" + v, url = "/services/data/v" + v, version = v });
            }
            else if (!accessTokens.Contains((request.Headers["Authorization"] ?? "").Replace("Bearer ", "")))
            {
                status = 401;
                answer = new[] { new { message = "Session expired or invalid", errorCode = "INVALID_SESSION_ID" } };
            }
            else if ((match = Regex.Match(path, @"^/services/data/(v[\d.]+)/query$")).Success)
            {
                // Records always carry Name, Phone and Description, whatever the SELECT names, and
                // only like tests joined by or are read. Salesforce returns the selected fields
                // and honours the whole where clause.
                var records = contacts.Where(Where(request.QueryString["q"])).Select(c => new
                {
                    attributes = new { type = "Contact", url = "/services/data/" + match.Groups[1].Value + "/sobjects/Contact/" + c.Id },
                    c.Name,
                    c.Phone,
                    c.Description
                }).ToList();
                answer = new { totalSize = records.Count, done = true, records };
            }
            else if ((match = Regex.Match(path, @"^/services/data/v[\d.]+/sobjects/contact(?:/(\w+))?$", RegexOptions.IgnoreCase)).Success && request.HttpMethod == "POST")
            {
                var fields = JObject.Parse(body);
                if (!match.Groups[1].Success)
                {
                    var contact = new Contact { Id = NewId(), Name = (string)fields["lastname"], MobilePhone = (string)fields["mobilephone"] };
                    contacts.Add(contact);
                    Console.WriteLine("created contact " + contact);
                    status = 201;
                    answer = new { id = contact.Id, success = true, errors = new string[0] };
                }
                else
                {
                    var contact = contacts.FirstOrDefault(c => c.Id == match.Groups[1].Value);
                    if (contact == null || request.QueryString["_HttpMethod"] != "PATCH") status = 404;
                    else
                    {
                        contact.Description = (string)fields["Description"] ?? contact.Description;
                        Console.WriteLine("updated contact " + contact);
                        status = 204;
                    }
                }
            }
            else
            {
                status = 404;
            }
            context.Response.StatusCode = status;
            if (answer != null)
            {
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }
    }

    // The query's where clause, "field like 'pattern'" joined by or, with SOQL's \' and \\ escapes.
    static Func<Contact, bool> Where(string soql)
    {
        var tests = Regex.Matches(soql ?? "", @"(\w+) like '((?:[^'\\]|\\.)*)'", RegexOptions.IgnoreCase).Cast<Match>().Select(m =>
        {
            var field = m.Groups[1].Value.ToLowerInvariant();
            var like = new Regex("^" + Regex.Escape(Regex.Replace(m.Groups[2].Value, @"\\(.)", "$1")).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.Singleline);
            return (Func<Contact, bool>)(c => like.IsMatch((field == "phone" ? c.Phone : field == "mobilephone" ? c.MobilePhone : null) ?? "\0"));
        }).ToList();
        return c => tests.Any(test => test(c));
    }

    static object OAuthError(string error, string description)
    {
        return new { error, error_description = description };
    }

    static string NewId()
    {
        // Ids are 15 characters here, while the REST API gives 18-character ids.
        return "003" + (++lastId).ToString("D12");
    }

    static string NewToken()
    {
        return Guid.NewGuid().ToString("N");
    }
}
