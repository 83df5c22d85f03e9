// Stand-in for the production-line server that LSMSApi talks to, which can't be had here.
// Written from what LSMSApi sends and reads, to shared/stub-server.md: it keeps its data in
// memory and computes every answer from the request and that data.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class LsmsServer
    {
        private static readonly JsonSerializerSettings Escaping = new JsonSerializerSettings()
        {
            StringEscapeHandling = StringEscapeHandling.EscapeNonAscii
        };
        private readonly object Lock = new object();
        private readonly JObject Data;
        private readonly Dictionary<string, string> Andons = new Dictionary<string, string>();
        private readonly Dictionary<string, List<JObject>> Tables = new Dictionary<string, List<JObject>>();
        private readonly Dictionary<string, Package> Packages = new Dictionary<string, Package>();
        private readonly Dictionary<string, int> PackageCounts = new Dictionary<string, int>();
        private TcpListener Listener;

        private class Package
        {
            public string Line;
            public string Model;
            public List<string> Snrs = new List<string>();
        }

        private class Refusal : Exception
        {
            public Refusal(string reason) : base(reason) { }
        }

        public LsmsServer()
        {
            Data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
        }

        /// <summary>
        /// Listens on 127.0.0.1 at the port (0 for any free one) and returns the port it got.
        /// </summary>
        public int Start(int port)
        {
            Listener = new TcpListener(IPAddress.Loopback, port);
            Listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            return ((IPEndPoint)Listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            Listener.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = Listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
                    string frame;
                    while ((frame = reader.ReadLine()) != null)
                    {
                        byte[] reply = Encoding.UTF8.GetBytes(Handle(frame));
                        stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Answers one request frame, given without its "\r\n", with one reply frame.
        /// </summary>
        private string Handle(string frame)
        {
            JObject reply;
            try
            {
                string code;
                JObject request;
                if (frame.StartsWith("{"))
                {
                    code = "12006";
                    request = JObject.Parse(frame);
                }
                else
                {
                    string[] parts = frame.Split(';');
                    if (parts.Length != 4 || parts[0] != "02h" || parts[3] != "")
                    {
                        throw new JsonException();
                    }
                    code = parts[1];
                    request = JObject.Parse("{" + parts[2] + "}");
                }
                lock (Lock)
                {
                    reply = Answer(code, request);
                }
            }
            catch (JsonException)
            {
                reply = Failed("unreadable frame");
            }
            // ';' can stand only inside a JSON string, where \u003b reads the same; the client splits on ';'.
            return JsonConvert.SerializeObject(reply, Escaping).Replace(";", "\\u003b") + ";\r\n";
        }

        private JObject Answer(string code, JObject request)
        {
            try
            {
                switch (code)
                {
                    case "10000":
                        return Found(new JArray(Lines().Select(l => l["Name"])));
                    case "10001":
                        return Found(Line(Field(request, "ProductLine"))["Stations"]);
                    case "10008":
                        return Found(Line(Field(request, "ProductLine"))["Products"]);
                    case "10002":
                        return Found(Data["Exceptions"]);
                    case "10003":
                        return Found(new JArray(Children(ExceptionCode(Field(request, "Exception")))));
                    case "10010":
                        return Found(new JArray(Children(ExceptionCode(Field(request, "Pcode")))));
                    case "10011":
                        return Found(new JArray(Descendants(ExceptionCode(Field(request, "Exception")))));
                    case "10012":
                        return Found(new JArray(Line(Field(request, "ProductLine"))["Codes"].Select(c => ExceptionCode((string)c))));
                    case "10013":
                        return Found(Level(ExceptionCode(Field(request, "CurrentCode"))));
                    case "10009":
                        return Found(User(Field(request, "Userid"))["Role"]);
                    case "10004":
                        return Found(Trigger(request));
                    case "10005":
                        return Found(Step(request, "Triggered", "SignedIn"));
                    case "10006":
                        return Found(Step(request, "SignedIn", "Relieved"));
                    case "10007":
                        return Found(Step(request, "Relieved", "Confirmed"));
                    case "11000":
                    case "11001":
                    case "11002":
                    case "11003":
                        return Ok("Count", Report(code, request));
                    case "12001":
                        return Ok("Packagenum", NewPackage(request));
                    case "12002":
                        return Ok("Count", Book(request));
                    case "12003":
                        return Ok("Count", Unbook(request));
                    case "12004":
                        return Ok("Count", Tilt(request));
                    case "12005":
                    case "12006":
                        request.Remove("Code");
                        return Ok("Data", request);
                    default:
                        return Failed("unknown code " + code);
                }
            }
            catch (Refusal refusal)
            {
                if (code.StartsWith("100"))
                {
                    return new JObject() { { "ErrMsg", refusal.Message } };
                }
                return Failed(refusal.Message);
            }
        }

        private static JObject Found(JToken data)
        {
            return new JObject() { { "ErrMsg", "" }, { "Data", data } };
        }

        private static JObject Ok(string key, JToken value)
        {
            return new JObject() { { "Result", "OK" }, { "ErrMsg", "" }, { key, value } };
        }

        private static JObject Failed(string reason)
        {
            return new JObject() { { "Result", "NG" }, { "ErrMsg", reason } };
        }

        private static string Field(JObject request, string name)
        {
            return (string)request[name] ?? "";
        }

        private IEnumerable<JToken> Lines()
        {
            return Data["Lines"];
        }

        private JToken Line(string name)
        {
            return Lines().FirstOrDefault(l => (string)l["Name"] == name) ?? throw new Refusal("unknown line " + name);
        }

        private JToken ExceptionCode(string code)
        {
            return Data["Exceptions"].FirstOrDefault(e => (string)e["Code"] == code) ?? throw new Refusal("unknown exception code " + code);
        }

        private IEnumerable<JToken> Children(JToken exception)
        {
            return Data["Exceptions"].Where(e => (string)e["Parent"] == (string)exception["Code"]);
        }

        private IEnumerable<JToken> Descendants(JToken exception)
        {
            return Children(exception).SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        private int Level(JToken exception)
        {
            string parent = (string)exception["Parent"];
            return parent == "" ? 1 : Level(ExceptionCode(parent)) + 1;
        }

        private JToken User(string userid)
        {
            return Data["Users"].FirstOrDefault(u => (string)u["Userid"] == userid) ?? throw new Refusal("unknown user " + userid);
        }

        private JObject Trigger(JObject request)
        {
            JToken line = Line(Field(request, "ProductLine"));
            string station = Field(request, "WorkStation");
            if (!line["Stations"].Any(s => (string)s == station))
            {
                throw new Refusal("unknown station " + station + " on line " + line["Name"]);
            }
            ExceptionCode(Field(request, "ExceptionCode"));
            User(Field(request, "CheckPeople"));
            string id = Field(request, "ID");
            if (Andons.ContainsKey(id))
            {
                throw new Refusal("andon " + id + " is open already");
            }
            Andons[id] = "Triggered";
            return new JObject() { { "ID", id }, { "State", "Triggered" } };
        }

        private JObject Step(JObject request, string from, string to)
        {
            string id = Field(request, "ID");
            User(Field(request, "CheckPeople"));
            if (!Andons.TryGetValue(id, out string state))
            {
                throw new Refusal("unknown andon ID " + id);
            }
            if (state != from)
            {
                throw new Refusal("andon " + id + " is " + state + ", not " + from);
            }
            if (to == "Confirmed")
            {
                Andons.Remove(id);
            }
            else
            {
                Andons[id] = to;
            }
            return new JObject() { { "ID", id }, { "State", to } };
        }

        private JToken Product(JObject request)
        {
            JToken line = Line(Field(request, "ProductLine"));
            string model = Field(request, "ProductModel");
            if (!line["Products"].Any(p => (string)p == model))
            {
                throw new Refusal("unknown model " + model + " on line " + line["Name"]);
            }
            return line;
        }

        private int Report(string code, JObject request)
        {
            Product(request);
            if (!Tables.ContainsKey(code))
            {
                Tables[code] = new List<JObject>();
            }
            Tables[code].Add(request);
            return Tables[code].Count;
        }

        private string NewPackage(JObject request)
        {
            Product(request);
            string key = Field(request, "ProductLine") + "-" + Field(request, "ProductModel");
            PackageCounts.TryGetValue(key, out int count);
            PackageCounts[key] = ++count;
            string packagenum = key + "-" + count.ToString("D3");
            Packages[packagenum] = new Package() { Line = Field(request, "ProductLine"), Model = Field(request, "ProductModel") };
            return packagenum;
        }

        private Package Known(string packagenum)
        {
            return Packages.TryGetValue(packagenum, out Package package) ? package : throw new Refusal("unknown package " + packagenum);
        }

        private Package Target(JObject request)
        {
            string packagenum = Field(request, "Packagenum");
            Package package = Known(packagenum);
            if (package.Line != Field(request, "Line") || package.Model != Field(request, "Model"))
            {
                throw new Refusal("package " + packagenum + " is not of model " + Field(request, "Model") + " on line " + Field(request, "Line"));
            }
            return package;
        }

        /// <summary>
        /// The number of the package that holds the SNR, or null. An SNR is in one package at most.
        /// </summary>
        private string Holder(string snr)
        {
            return Packages.Keys.FirstOrDefault(p => Packages[p].Snrs.Contains(snr));
        }

        private int Book(JObject request)
        {
            Package package = Target(request);
            string snr = Field(request, "SNR");
            string holder = Holder(snr);
            if (holder != null)
            {
                throw new Refusal("SNR " + snr + " is in package " + holder + " already");
            }
            package.Snrs.Add(snr);
            return package.Snrs.Count;
        }

        private int Unbook(JObject request)
        {
            string packagenum = Field(request, "Packagenum");
            Package package = Known(packagenum);
            string snr = Field(request, "SNR");
            if (!package.Snrs.Remove(snr))
            {
                throw new Refusal("unknown SNR " + snr + " in package " + packagenum);
            }
            return package.Snrs.Count;
        }

        private int Tilt(JObject request)
        {
            Package package = Target(request);
            string snr = Field(request, "SNR");
            string holder = Holder(snr);
            if (holder == null || Packages[holder] == package)
            {
                throw new Refusal("SNR " + snr + " is in no other package");
            }
            Packages[holder].Snrs.Remove(snr);
            package.Snrs.Add(snr);
            return package.Snrs.Count;
        }
    }
}
