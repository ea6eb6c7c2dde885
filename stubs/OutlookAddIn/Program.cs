// Stand-in for the Outlook add-in VelraLiaAddIn, whose endpoint runs inside Outlook: it listens
// where the add-in does and keeps the contacts of the folders it is given in memory.
//   OutlookAddIn [FOLDER ...]   ("Contacts" when none is given)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

static class Program
{
    class Contact
    {
        public string Folder, Number, Notes;

        public override string ToString()
        {
            return "contact " + Number + " in " + Folder + ", notes: " + JsonConvert.ToString(Notes);
        }
    }

    static void Main(string[] args)
    {
        var folders = args.Length > 0 ? args : new[] { "Contacts" };
        var contacts = new List<Contact>();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:2345/talbefen/plugin/");
        listener.Start();
        Console.WriteLine("Outlook add-in stand-in on http://127.0.0.1:2345/talbefen/plugin/, folders: " + string.Join(", ", folders));
        while (true)
        {
            var context = listener.GetContext();
            int status = 200;
            string answer = "";
            if (context.Request.HttpMethod == "POST")
            {
                try
                {
                    var body = JObject.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
                    string number = (string)body["contact_number"] ?? "";
                    string folder = (string)body["use_path"];
                    var contact = contacts.FirstOrDefault(c => c.Folder == folder && number.Length > 0 && c.Number.EndsWith(number));
                    switch ((string)body["operate"])
                    {
                        case "getfolders":
                            answer = JsonConvert.SerializeObject(folders);
                            break;
                        case "findcontact":
                            answer = contact != null ? number : "";
                            break;
                        case "opencontact":
                            if (contact == null) status = 404;
                            else Console.WriteLine("opened " + contact);
                            break;
                        case "newcontact":
                            contact = new Contact { Folder = folder, Number = number, Notes = (string)body["call_log"] ?? "" };
                            contacts.Add(contact);
                            Console.WriteLine("added " + contact);
                            break;
                        case "calllog":
                            if (contact == null) status = 404;
                            else
                            {
                                contact.Notes = (string)body["call_log"] + contact.Notes;
                                Console.WriteLine("logged a call on " + contact);
                            }
                            break;
                        default:
                            status = 400;
                            break;
                    }
                }
                catch (JsonException)
                {
                    status = 400;
                }
            }
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
