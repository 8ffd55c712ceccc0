/*
 * Runs the OpenCTIWebService server on a free loopback port with its own temporary data folder,
 * which xUnit shares across all tests of a class that uses it. The participant files are written
 * before the server starts. Tests can rewrite them later, send commands as the CRM does and read
 * what the server stored, and WaitFor polls for results of the background timer. Dispose stops the
 * server and deletes the folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace S4BOCTILib.Tests
{
    /// <summary>
    /// The web service stand-in on a free loopback port, with a data folder of its own: alice
    /// (registered on this server under /OCTI2/), bob (registered where nothing answers) and carol
    /// (not registered).
    /// </summary>
    public sealed class WebServiceFixture : IDisposable
    {
        public readonly string BaseUrl = "http://127.0.0.1:" + FreePort();
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly OpenCTIWebService.Server server;

        public WebServiceFixture()
        {
            Directory.CreateDirectory(DataFolder);
            // alice points to a path on this same server, bob to a second free port where nothing
            // listens, and carol has no URL.
            WriteParticipant("alice", "/OCTI2/OpenCTI.asmx/", "44", "0");
            WriteParticipant("bob", "http://127.0.0.1:" + FreePort() + "/OCTI/", "49", "0");
            WriteParticipant("carol", null, "", "0");
            server = new OpenCTIWebService.Server(BaseUrl + "/", DataFolder);
            server.Start();
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose; the listener is stopped again so that the caller can
            // bind the port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void WriteParticipant(string name, string url, string countryCode, string outsidePrefix)
        {
            // Every participant gets password "pw", "tel:" as the incoming prefix to remove and
            // "y" for hiding internal calls; the country code and outside prefix come from the
            // caller, and a null URL is written as JSON null.
            File.WriteAllText(Path.Combine(DataFolder, name + ".json"), "{ \"password\": \"pw\", \"url\": " + (url == null ? "null" : "\"" + url + "\"") + ", \"settings\": {"
                + " \"/reqDialingOptions/reqCountryCode\": \"" + countryCode + "\", \"/reqDialingOptions/reqIncomingPrefixToRemove\": \"tel:\","
                + " \"/reqDialingOptions/reqDontShowInternalCalls\": \"y\", \"/reqDialingOptions/reqOutsidePrefix\": \"" + outsidePrefix + "\" } }");
        }

        public string Read(string participant, string ending)
        {
            string path = Path.Combine(DataFolder, participant + ending);
            // A missing file gives "", so Contains checks simply fail until the first upload.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>
        /// Sends a command as the CRM does.
        /// </summary>
        public void AddCommand(string participant, string query)
        {
            // The query is appended as given, so the caller has to encode it, e.g. %2B for a plus.
            using (WebClient client = new WebClient()) client.DownloadString(BaseUrl + "/CRM/AddCommand?participantId=" + participant + "&" + query);
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            // Polls every 100 ms for up to 15 seconds, then checks once more so the failure
            // message names what was awaited.
            DateTime until = DateTime.Now.AddSeconds(15);
            while (!condition() && DateTime.Now < until) Thread.Sleep(100);
            Assert.True(condition(), "waited in vain for " + what);
        }

        public void Dispose()
        {
            server.Stop();
            // Deletes the folder recursively, including the status and history files the server
            // wrote.
            Directory.Delete(DataFolder, true);
        }
    }
}
