using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LSMSInterface;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;

namespace LSMSInterface.Tests
{
    /// <summary>
    /// The stand-in server of stubs/, started in-process on a free port, and one client connected to it.
    /// </summary>
    public class StubFixture : IDisposable
    {
        public readonly LsmsServer Server = new LsmsServer();
        public readonly int Port;
        public readonly LSMSApi Api = new LSMSApi();

        public StubFixture()
        {
            Port = Server.Start(0);
            string ErrMsg = "";
            Api.Connect("127.0.0.1", Port, ref ErrMsg);
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    public class LSMSApiTests : IClassFixture<StubFixture>
    {
        private readonly LSMSApi api;
        private readonly int port;

        public LSMSApiTests(StubFixture fixture)
        {
            api = fixture.Api;
            port = fixture.Port;
        }

        private static JToken Data(string reply)
        {
            return JObject.Parse(reply)["Data"];
        }

        private static string[] Codes(string reply)
        {
            return Data(reply).Select(e => (string)e["Code"]).ToArray();
        }

        private static int Count(string reply)
        {
            return (int)JObject.Parse(reply)["Count"];
        }

        [Fact]
        public void ConnectsAndDisconnects()
        {
            LSMSApi client = new LSMSApi();
            string ErrMsg = "";
            Assert.False(client.IsConnect(ref ErrMsg));
            Assert.True(client.Connect("127.0.0.1", port, ref ErrMsg));
            Assert.True(client.IsConnect(ref ErrMsg));
            Assert.True(client.DisConnect(ref ErrMsg));
            Assert.False(client.IsConnect(ref ErrMsg));

            // Binding to port 0 and stopping again yields a port that nothing listens on, so
            // Connect must return false there rather than throw.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int free = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Assert.False(client.Connect("127.0.0.1", free, ref ErrMsg));
        }

        [Fact]
        public void ReadsLinesStationsAndProducts()
        {
            string ErrMsg;
            Assert.Equal(new[] { "L1", "L2" }, Data(api.GetAllLine()).ToObject<string[]>());
            string stations = api.GetAllStationByCurrentLine("L1", out ErrMsg);
            Assert.Equal("", ErrMsg);
            Assert.Contains("\"装配工位\"", stations);
            Assert.Equal(new[] { "M100", "M200" }, Data(api.GetAllProduct("L1", out ErrMsg)).ToObject<string[]>());

            // For a refused read the server sends only ErrMsg, and the call returns that message
            // itself as well as setting ErrMsg.
            Assert.Equal("unknown line L9", api.GetAllStationByCurrentLine("L9", out ErrMsg));
            Assert.Equal("unknown line L9", ErrMsg);
        }

        [Fact]
        public void ReadsTheExceptionCodeTree()
        {
            string ErrMsg;
            string all = api.GetAllExceptions();
            Assert.Equal(10, Codes(all).Length);
            Assert.Contains("\"设备异常\"", all);
            Assert.Equal(new[] { "E101", "E102" }, Codes(api.GetAllExceptionByCurrentException("E1", out ErrMsg)));
            Assert.Equal(new[] { "E10101", "E10102" }, Codes(api.GetChildCodeByParentCode("E101", out ErrMsg)));
            // Descendants are listed depth first, each child before its own subtree: E101, its
            // children E10101 and E10102, then E102.
            Assert.Equal(new[] { "E101", "E10101", "E10102", "E102" }, Codes(api.GetAllExceptionByCurrentExceptions("E1", out ErrMsg)));
            Assert.Equal(new[] { "E2", "E201", "E20101" }, Codes(api.GetAllCodeByCurrentLine("L2", out ErrMsg)));
            // The level counts the chain up to a code with an empty Parent: E10101 to E101 to E1
            // gives 3.
            Assert.Equal(3, (int)Data(api.GetCurrentCodeLevel("E10101", out ErrMsg)));
            Assert.Equal("", ErrMsg);
        }

        [Fact]
        public void ReadsAUsersRole()
        {
            string ErrMsg;
            Assert.Equal("班长", (string)Data(api.GetRoleNameByUserid("U1001", "L1", "E1", "B1", out ErrMsg)));
            api.GetRoleNameByUserid("U9", "L1", "E1", "B1", out ErrMsg);
            Assert.Equal("unknown user U9", ErrMsg);
        }

        [Fact]
        public void DrivesAnAndonThroughItsSteps()
        {
            string ErrMsg;
            Assert.Equal("Triggered", (string)Data(api.GetAllExceptionsTriggerException("L1", "装配工位", "E101", "A1", "U1002", out ErrMsg))["State"]);
            // Relieving straight after triggering is refused, because each step accepts only the
            // state just before it, and A1 stays Triggered.
            api.GetAllExceptionsRelieveException("L1", "装配工位", "E101", "A1", "U1002", out ErrMsg);
            Assert.Equal("andon A1 is Triggered, not SignedIn", ErrMsg);
            Assert.Equal("SignedIn", (string)Data(api.GetAllExceptionsSignIn("L1", "装配工位", "E101", "A1", "U1002", out ErrMsg))["State"]);
            Assert.Equal("Relieved", (string)Data(api.GetAllExceptionsRelieveException("L1", "装配工位", "E101", "A1", "U1002", out ErrMsg))["State"]);
            // Confirmation takes A1 off the server's open andons, so Confirmed appears only in
            // this reply; every step also requires CheckPeople to be a known user.
            Assert.Equal("Confirmed", (string)Data(api.GetAllExceptionsProductionConfirmation("L1", "装配工位", "E101", "A1", "U1001", out ErrMsg))["State"]);
            Assert.Equal("", ErrMsg);
        }

        [Fact]
        public void StoresReports()
        {
            string ErrMsg;
            // Each of the four report calls is stored in a separate table, and Count is that
            // table's size after the add, so every first row gives 1.
            Assert.Equal(1, Count(api.SetCountInfoToSQL("L1", "M100", "A", "WO1", "P1", "95", "5", "2026-12-13 08:00", out ErrMsg)));
            Assert.Equal(1, Count(api.SetPeopleHourToSQL("L1", "M100", "A", "12", "1", "8", "2", "0.5", out ErrMsg)));
            Assert.Equal(1, Count(api.SetExeptionLossToSQL("L1", "M100", "A", "12", "E101", "电机故障", "30", "装配工位", "A1", out ErrMsg)));
            Assert.Equal(1, Count(api.SetProductionEfficiencyToSQL("L1", "M200", "A", "480", "30", "450", "20", "430", "95", "5", "60", out ErrMsg)));
            Assert.Equal("", ErrMsg);

            api.SetCountInfoToSQL("L1", "M300", "A", "WO1", "P1", "95", "5", "2026-12-13 08:00", out ErrMsg);
            Assert.Equal("unknown model M300 on line L1", ErrMsg);
        }

        [Fact]
        public void PacksAndMovesProducts()
        {
            string ErrMsg;
            // Package numbers are line, model and a counter kept per line and model, padded to
            // three digits, so the first two for L1 and M100 end in 001 and 002.
            string first = (string)JObject.Parse(api.GetNewPackage("L1", "M100", out ErrMsg))["Packagenum"];
            string second = (string)JObject.Parse(api.GetNewPackage("L1", "M100", out ErrMsg))["Packagenum"];
            Assert.Equal("L1-M100-001", first);
            Assert.Equal("L1-M100-002", second);
            Assert.Equal(1, Count(api.BookProduct("SN1", first, "M100", "L1", out ErrMsg)));
            Assert.Equal(2, Count(api.BookProduct("SN2", first, "M100", "L1", out ErrMsg)));
            // Tilting moves SN2 out of the first package into the second, leaving one SNR in each;
            // unbooking SN1 then empties the first.
            Assert.Equal(1, Count(api.Tiltingpackage("SN2", second, "M100", "L1", out ErrMsg)));
            Assert.Equal(0, Count(api.UnbookPackage("SN1", first, out ErrMsg)));
            Assert.Equal("", ErrMsg);

            // An SNR may sit in only one package, so booking SN2 again is refused and the message
            // names the package that holds it.
            api.BookProduct("SN2", first, "M100", "L1", out ErrMsg);
            Assert.Equal("SNR SN2 is in package L1-M100-002 already", ErrMsg);
        }

        [Fact]
        public void SendsFreeFormRows()
        {
            string ErrMsg;
            string[,] info = { { "Name", "张三" }, { "Phone", "13800000000" }, { "Note", "12\" panel; grade A" } };
            JObject sent = new JObject() { { "Name", "张三" }, { "Phone", "13800000000" }, { "Note", "12\" panel; grade A" } };
            Assert.True(JToken.DeepEquals(sent, Data(api.Test(info, out ErrMsg))));
            Assert.True(JToken.DeepEquals(sent, Data(api.Phonenumber(info, out ErrMsg).Split(';')[0])));
        }

        [Fact]
        public void GivesUpOnAServerThatAnswersTooLate()
        {
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            LSMSApi client = new LSMSApi();
            string ErrMsg = "";
            client.Connect("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port, ref ErrMsg);
            // The client's connection waits in the listener's queue and is accepted only now; this
            // socket never answers the first request.
            Socket server = silent.AcceptSocket();
            Stopwatch watch = Stopwatch.StartNew();
            // Assert.Throws needs exactly System.Exception, not a subtype, and the elapsed check
            // shows the call waited more than 12 seconds before giving up.
            Assert.Throws<Exception>(() => client.GetAllStationByCurrentLine("L1", out ErrMsg));
            Assert.True(watch.Elapsed.TotalSeconds > 12);

            // The answer to the request given up on comes late; the next request gets its own.
            server.Receive(new byte[1024]);
            server.Send(Encoding.UTF8.GetBytes("{\"ErrMsg\":\"late\"};\r\n"));
            // The pause lets the late frame reach the client before the next request is sent.
            Thread.Sleep(200);
            Task.Run(() =>
            {
                server.Receive(new byte[1024]);
                server.Send(Encoding.UTF8.GetBytes("{\"ErrMsg\":\"\",\"Data\":[]};\r\n"));
            });
            // The result is the second reply without its closing semicolon and CRLF, not the late
            // one.
            Assert.Equal("{\"ErrMsg\":\"\",\"Data\":[]}", client.GetAllStationByCurrentLine("L2", out ErrMsg));
            Assert.Equal("", ErrMsg);
            silent.Stop();
        }
    }
}
