// Small working replacement for the Live Objects bulk data endpoint: listens on 127.0.0.1 at the
// port given as its argument, keeps each posted data message in its stream and answers 202
// Accepted; a body that is not a JSON array of data messages gets 400.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace LiveObjects
{
    class Program
    {
        private static readonly string BULK_PATH = "/api/v0/data/bulk";

        private static readonly Dictionary<string, List<JObject>> streams = new Dictionary<string, List<JObject>>();

        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + Convert.ToInt32(args[0]) + "/");
            listener.Start();
            Console.WriteLine("LiveObjects: listening on 127.0.0.1:" + args[0] + BULK_PATH);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != BULK_PATH)
                {
                    context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                }
                else
                {
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    List<JObject> messages = ParseMessages(body);
                    context.Response.StatusCode = (int)(messages == null ? HttpStatusCode.BadRequest : HttpStatusCode.Accepted);
                    messages?.ForEach(Store);
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// Returns null unless the body is an array of objects, each with a streamId and a value.
        /// </summary>
        private static List<JObject> ParseMessages(string body)
        {
            try
            {
                List<JObject> messages = JArray.Parse(body).Select(token => token as JObject).ToList();
                bool valid = messages.All(message => message != null
                    && message["streamId"]?.Type == JTokenType.String
                    && message["value"] != null);
                return valid ? messages : null;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Program.ParseMessages(): " + e.Message);
                return null;
            }
        }

        private static void Store(JObject message)
        {
            string streamId = message["streamId"].ToString();
            if (!streams.ContainsKey(streamId))
            {
                streams.Add(streamId, new List<JObject>());
            }
            streams[streamId].Add(message);
            Console.WriteLine("LiveObjects: stored in " + streamId + " (" + streams[streamId].Count + "): "
                + message["value"].ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
