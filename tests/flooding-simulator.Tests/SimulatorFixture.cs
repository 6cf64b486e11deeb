using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using flooding_simulator.Filters;
using flooding_simulator.Simulation;
using Newtonsoft.Json.Linq;
using Xunit;

namespace flooding_simulator.Tests
{
    /// <summary>
    /// The simulator's singletons live for the whole process and BeaconScanService can be
    /// initialised once, so this runs the one whole simulation that initialises them, with the
    /// upload pointed at a listener on 127.0.0.1, before any test of the collection.
    /// </summary>
    public class SimulatorFixture
    {
        public readonly List<(string ApiKey, JArray Body)> Posts = new List<(string, JArray)>();

        public Func<JArray, HttpStatusCode> Answer = body => HttpStatusCode.Accepted;

        public readonly string Report;

        public SimulatorFixture()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    JArray body = JArray.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                    lock (Posts)
                    {
                        Posts.Add((context.Request.Headers["X-API-KEY"], body));
                    }
                    context.Response.StatusCode = (int)Answer(body);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("LIVEOBJECT_URL", "http://127.0.0.1:" + port + "/api/v0/data/bulk");

            string advertisements = Path.GetTempFileName();
            File.WriteAllLines(advertisements, new[]
            {
                "AA:BB:CC:DD:EE:01 -60 0201061AFF4C0002150112233445566778899AABBCCDDEEFF02705000AA3",
                "AA:BB:CC:DD:EE:02 -70 0201061516AAFE00EE00112233445566778899AABBCCDDEEFF",
                "AA:BB:CC:DD:EE:06 -70 020106"
            });
            Environment.SetEnvironmentVariable("BLE_ADVERTISEMENTS", advertisements);

            StringWriter output = new StringWriter();
            TextWriter stdout = Console.Out;
            Console.SetOut(output);
            // Five seconds, one reader entering each second and staying to the end; the stand-in radio
            // sends at the second and fourth second, well before the final report.
            new SimulationManager(new SimulationConfiguration(5, 1.0, 5, 5, FilteringMethod.NONE)).RunSimulation();
            string text = "";
            for (int wait = 0; wait < 300 && Regex.Matches(text, "Average upload delay").Count < 2; wait++)
            {
                Thread.Sleep(100);
                // The console's writer is synchronised on itself.
                lock (Console.Out)
                {
                    text = output.ToString();
                }
            }
            Console.SetOut(stdout);
            Report = text;
        }

        /// <summary>
        /// The posts that carry a message of the stream, each with only those messages.
        /// </summary>
        public List<(string ApiKey, List<JToken> Messages)> PostsOf(string streamId)
        {
            lock (Posts)
            {
                return Posts
                    .Select(post => (post.ApiKey, post.Body.Where(message => (string)message["streamId"] == streamId).ToList()))
                    .Where(post => post.Item2.Count > 0).ToList();
            }
        }
    }

    [CollectionDefinition("Simulator")]
    public class SimulatorCollection : ICollectionFixture<SimulatorFixture>
    {
    }
}
