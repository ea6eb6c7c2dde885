// Does what edge-js does for the Electron app: loads a part's assembly, makes one instance of the
// named type and calls each named method with its JSON payload turned into what edge hands .NET
// (object -> ExpandoObject, array -> object[], Node's Buffer.toJSON() shape -> byte[]), then
// prints each result as JSON, or the error.
//   EdgeHost ASSEMBLY TYPE METHOD PAYLOAD [METHOD PAYLOAD ...]
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.Error.WriteLine("usage: EdgeHost ASSEMBLY TYPE METHOD PAYLOAD [METHOD PAYLOAD ...]");
            return 2;
        }
        var type = Assembly.LoadFrom(args[0]).GetType(args[1], true);
        var target = Activator.CreateInstance(type);
        int failures = 0;
        for (int i = 2; i + 1 < args.Length; i += 2)
        {
            try
            {
                var method = type.GetMethod(args[i]);
                var arguments = method.GetParameters().Length == 0 ? new object[0] : new[] { ToEdge(JToken.Parse(args[i + 1])) };
                var result = ((Task<object>)method.Invoke(target, arguments)).GetAwaiter().GetResult();
                Console.WriteLine(args[i] + ": " + JsonConvert.SerializeObject(result));
            }
            catch (Exception e)
            {
                failures++;
                Console.WriteLine(args[i] + " failed: " + (e is TargetInvocationException ? e.InnerException : e).Message);
            }
        }
        return failures == 0 ? 0 : 1;
    }

    static object ToEdge(JToken token)
    {
        var obj = token as JObject;
        if (obj != null)
        {
            if ((string)obj["type"] == "Buffer" && obj["data"] is JArray)
                return obj["data"].Select(b => (byte)b).ToArray();
            IDictionary<string, object> expando = new ExpandoObject();
            foreach (var property in obj.Properties()) expando[property.Name] = ToEdge(property.Value);
            return expando;
        }
        if (token is JArray) return token.Select(ToEdge).ToArray();
        if (token.Type == JTokenType.Integer && (long)token >= int.MinValue && (long)token <= int.MaxValue) return (int)token;
        return ((JValue)token).Value;
    }
}
