/*
 * Calls the WSCom client's static methods against the local web service: reading settings and
 * commands, uploading status and call history, asking for the version and the switch's URL,
 * recognising error replies, counting timeouts and sending requests through a proxy. Every test
 * uses the shared fixture's alice, bob and carol. The proxy set here stays on WSCom until it is
 * reset, so the proxy test resets it in its finally block.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CDCOCTILib.Impl;
using OpenCTILibrary.Domain.Aggregates;
using OpenCTILibrary.Domain.Entities;
using Xunit;

namespace S4BOCTILib.Tests
{
    /// <summary>
    /// The web service client against the web service stand-in.
    /// </summary>
    public class WSComTests : IClassFixture<WebServiceFixture>
    {
        private readonly WebServiceFixture ws;
        private readonly string url;

        public WSComTests(WebServiceFixture ws)
        {
            this.ws = ws;
            // This URL ends without a slash; the switch delivers alice's URL with one.
            url = ws.BaseUrl + "/OCTI/OpenCTI.asmx";
        }

        [Fact]
        public void CallsReachTheWebService()
        {
            OpenCTISettings settings = WSCom.readSettings(url, "alice", "pw", 5000, "1.0");
            Assert.Equal("44", settings["/reqDialingOptions/reqCountryCode"].Value);
            Assert.NotNull(settings["servertimestamp"]);

            // The plus in the number is sent as %2B, since AddCommand appends the query unchanged.
            ws.AddCommand("alice", "Perform=ACTION_DIALCALL&Number=%2B4930123&ObjectId=003X");
            OpenCTICommand command = Assert.Single(WSCom.readCommands(url, "alice", "pw", 5000));
            Assert.Equal((int)OpenCTIEnum.ActionType.ACTION_DIALCALL, command.Perform);
            Assert.Equal("+4930123", command.Number);
            // Judged against a zero time span, the fresh command does not count as obsolete.
            Assert.False(command.isObsolete(TimeSpan.Zero, out string reason));

            OpenCTIObject status = new OpenCTIObject();
            OpenCTIObject_Call call = new OpenCTIObject_Call { CallId = "5", DialedNumber = new OpenCTIObject_Number { Number = "+4930123" } };
            status.Actions.Add(new OpenCTIObject_Action { Perform = 10, Call = call });
            Assert.True(WSCom.updateStatus(status, url, "alice", 5000));
            // The server stores the uploaded status and history in alice's files in the data
            // folder.
            Assert.Contains("\"Number\":\"+4930123\"", ws.Read("alice", ".status.json"));
            Assert.True(WSCom.updateCallHistory(call, url, "alice", 5000));
            Assert.Contains("\"CallId\":\"5\"", ws.Read("alice", ".history.txt"));

            Assert.Equal("1.0", WSCom.version(url, 5000, "1.0"));
            Assert.Equal(ws.BaseUrl + "/OCTI2/OpenCTI.asmx/", WSCom.getWSURL(ws.BaseUrl + "/Switch/", "alice", 5000, "1.0"));
            // carol has no registered URL, so the switch gives an empty string.
            Assert.Equal("", WSCom.getWSURL(ws.BaseUrl + "/Switch/", "carol", 5000, "1.0"));
        }

        [Fact]
        public void ErrorRepliesGiveNothing()
        {
            // A wrong password, like a port with nothing listening, gives null instead of an
            // exception.
            Assert.Null(WSCom.readSettings(url, "alice", "wrong", 5000, "1.0"));
            Assert.Null(WSCom.readCommands(url, "alice", "wrong", 5000));
            Assert.Null(WSCom.readSettings("http://127.0.0.1:" + WebServiceFixture.FreePort() + "/", "alice", "pw", 5000, "1.0"));

            string errmsg = "";
            // A reply with "result": false counts as an error, and the text after it, quotes
            // included, lands in errmsg; a plain "[]" does not.
            Assert.True(WSCom.IsThisAnError("{ \"result\": false, \"wrong password\" }", ref errmsg));
            Assert.Equal("\"wrong password\"", errmsg);
            Assert.False(WSCom.IsThisAnError("[]", ref errmsg));
        }

        [Fact]
        public void TwoTimeoutsInARowAfterASuccessStartTheRestartProgram()
        {
            // The listener accepts connections but never answers, so each request runs into its
            // 300 ms timeout.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            string silentUrl = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/";
            try
            {
                // The successful read comes first, so the two timeouts that follow count as in a
                // row after a success.
                Assert.NotNull(WSCom.readSettings(url, "alice", "pw", 5000, "1.0"));
                LogCapture.Clear();
                Assert.Null(WSCom.readCommands(silentUrl, "alice", "pw", 300));
                // One timeout is not enough; the restart message appears only after the second
                // one.
                Assert.DoesNotContain("Restarting OCTI due to several timeouts...", LogCapture.Messages());
                Assert.Null(WSCom.readCommands(silentUrl, "alice", "pw", 300));
                Assert.Contains("Restarting OCTI due to several timeouts...", LogCapture.Messages());
                Assert.DoesNotContain("Error initiating OCTI restart", LogCapture.Messages());
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public async Task RequestsGoThroughTheProxyWhenOneIsSet()
        {
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            // Acts as the proxy: it reads one request up to the blank line after its headers,
            // answers with a temp(...) wrapped version and returns the request line.
            Task<string> requestLine = Task.Run(() =>
            {
                using (TcpClient client = proxy.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    StringBuilder request = new StringBuilder();
                    byte[] buffer = new byte[4096];
                    while (!request.ToString().Contains("\r\n\r\n")) request.Append(Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 13\r\nConnection: close\r\n\r\ntemp(\"7.7\");");
                    stream.Write(reply, 0, reply.Length);
                    return request.ToString().Split('\r')[0];
                }
            });
            try
            {
                WSCom.setProxy("http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port + "/", "", "");
                Assert.Equal("7.7", WSCom.version("http://octi.invalid/OCTI/", 5000, "1.0"));
                // A request sent through a proxy carries the full URL in its request line, so the
                // host name never has to resolve.
                Assert.StartsWith("GET http://octi.invalid/OCTI/Version?", await requestLine);
            }
            finally
            {
                // Empty strings set the proxy back, so later tests reach the server directly.
                WSCom.setProxy("", "", "");
                proxy.Stop();
            }
        }
    }
}
