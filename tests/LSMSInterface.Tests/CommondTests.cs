/*
 * Checks the exact text of both request frames Commond builds: for an ordinary code, 02h, the code
 * and the parameters as brace-less JSON members, each followed by a semicolon, then CRLF; for code
 * 12006, one whole JSON object then CRLF.
 */
using System.Collections.Generic;
using LSMSInterface;
using Xunit;

namespace LSMSInterface.Tests
{
    public class CommondTests
    {
        [Fact]
        public void BuildsTheFramesThatEveryCommandSends()
        {
            Dictionary<string, object> Parameters = new Dictionary<string, object>()
            {
                {"Code","10000"}
            };
            Assert.Equal("02h;10000;\"Code\":\"10000\";\r\n", Commond.BuildCmd("10000", Parameters));

            Dictionary<string, object> Rows = new Dictionary<string, object>()
            {
                {"k","v"},
                {"k2","v2"}
            };
            Assert.Equal("{\"k\":\"v\",\"k2\":\"v2\"}\r\n", Commond.BuildCmds("12006", Rows));
        }
    }
}
