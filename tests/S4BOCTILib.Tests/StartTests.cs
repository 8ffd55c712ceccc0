/*
 * Starts S4BOCTI against the local web service and checks which web service URL it keeps, what it
 * writes to the profile, and what its polling does with settings, commands and calls. The URL,
 * settings and server delta are static on S4BOCTI and shared by every test in the process. For
 * that reason, the constructor clears the settings before each test and Dispose stops the polling
 * after it. The last test runs the start program in a separate process, reads the status it
 * uploads and watches its console output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using OpenCTILibrary.Domain.Entities;
using S4BOCTILib.Domain.Entities;
using Xunit;

namespace S4BOCTILib.Tests
{
    /// <summary>
    /// The start, settings, commands, calls and status uploads: S4BOCTI created as the start
    /// program creates it, against the web service stand-in. The first S4BOCTI starts the one poll
    /// timer of the process; each test points it at its own start and stops it again at its end.
    /// </summary>
    public class StartTests : S4BTestBase, IClassFixture<WebServiceFixture>
    {
        private readonly WebServiceFixture ws;

        public StartTests(WebServiceFixture ws)
        {
            this.ws = ws;
            // xUnit builds a new instance per test, so this clears settings a previous test left
            // behind.
            S4BOCTI.Settings = null;
        }

        private S4BOCTI Start(string switchurl, string url, string user)
        {
            // "pw" is the password the fixture writes for every participant; the remaining
            // arguments are left empty.
            return new S4BOCTI(switchurl, url, user, "pw", "1.0.0", "1.0", "", "", "", "");
        }

        /// <summary>
        /// Unlike the settings tests, the default area here is the profile key itself, so OCTI
        /// values pass @"\OCTI".
        /// </summary>
        private static object Get(string name, string area = "")
        {
            return Registry.GetValue(@"HKEY_CURRENT_USER\" + ProfilePath + area, name, null);
        }

        [Fact]
        public void StartTakesTheURLOfTheSwitchThatAnswersVersion()
        {
            Start(ws.BaseUrl + "/Switch/", ws.BaseUrl + "/OCTI/", "alice");
            // alice is registered under /OCTI2/, so the switch's answer replaces the given /OCTI/
            // URL and is written both to the profile and to its OCTI subkey.
            string delivered = ws.BaseUrl + "/OCTI2/OpenCTI.asmx/";
            Assert.Equal(delivered, S4BOCTI.WebServiceURL);
            Assert.Equal(delivered, Get("OCTIURL"));
            Assert.Equal(delivered, Get("OCTIURL", @"\OCTI"));
        }

        [Fact]
        public void StartKeepsItsURLWhereTheSwitchsDoesNotAnswerAndBlanksAForbiddenCloud()
        {
            // empty arguments: the profile's values; bob's registered URL does not answer
            Registry.SetValue(@"HKEY_CURRENT_USER\" + ProfilePath, "SwitchURL", ws.BaseUrl + "/Switch/");
            Registry.SetValue(@"HKEY_CURRENT_USER\" + ProfilePath, "OCTIURL", ws.BaseUrl + "/OCTI/");
            Registry.SetValue(@"HKEY_CURRENT_USER\" + ProfilePath, "OCTIUser", "bob");
            // bob's registered URL is on a port where nothing listens, so the profile's /OCTI/ URL
            // stays and no OCTIURL reaches the OCTI subkey.
            Start("", "", "");
            Assert.Equal("bob", S4BOCTI.WebServiceUser);
            Assert.Equal(ws.BaseUrl + "/OCTI/", S4BOCTI.WebServiceURL);
            Assert.Null(Get("OCTIURL", @"\OCTI"));

            Registry.SetValue(@"HKEY_CURRENT_USER\" + ProfilePath, "OCTIC", 1);
            // carol is not registered, and with OCTIC set to 1 the given URL ends up empty.
            Start(ws.BaseUrl + "/Switch/", "https://miragecloud.invalid/OCTI/", "carol");
            Assert.Equal("", S4BOCTI.WebServiceURL);
        }

        [Fact]
        public void PollReadsAndSyncsSettings()
        {
            // Set an hour off so that the final check shows the poll set it again; server and test
            // run on one machine, so the result lies within five seconds.
            S4BOCTI.ServerDelta = TimeSpan.FromHours(1);
            Start(ws.BaseUrl + "/Switch/", ws.BaseUrl + "/OCTI/", "alice");
            WebServiceFixture.WaitFor(() => S4BPhoneNumber.LocalCountryCode == "44", "the settings' country code");
            // "tel:" is alice's incoming prefix to remove, stored as the inbound preset.
            Assert.Equal("tel:", Get("PresetIn", @"\OCTI"));
            Assert.Equal("1", Get("DontShowInternal", @"\OCTI"));
            Assert.Equal("1", Get("RestartDALRIVIK"));
            Assert.True(Math.Abs(S4BOCTI.ServerDelta.TotalSeconds) < 5);
        }

        [Fact]
        public void EmptyCountryCodeFallsBackToTheRegistrysCountry()
        {
            using (new RegistryGuard(@"Control Panel\International", false))
            {
                // carol's country code is empty, so the country must come from this value.
                Registry.SetValue(@"HKEY_CURRENT_USER\Control Panel\International", "iCountry", "33");
                Start(ws.BaseUrl + "/Switch/", ws.BaseUrl + "/OCTI/", "carol");
                WebServiceFixture.WaitFor(() => S4BPhoneNumber.LocalCountryCode == "33", "the registry's country code");
                StopPolling();
            }
        }

        [Fact]
        public void PollingGoesOnAfterAFailedTick()
        {
            // a test host has no entry assembly, so each tick that uploads the status fails here
            Start(ws.BaseUrl + "/Switch/", ws.BaseUrl + "/OCTI/", "alice");
            WriteCalls("5|ctdIncoming|ctsOffering|tel:+4930123|sip:alice@example.local");
            WebServiceFixture.WaitFor(() => Action("5") != null, "the ringing call");
            WriteCalls("5|ctdIncoming|ctsConnected|tel:+4930123|sip:alice@example.local");
            // This wait can only succeed if the timer kept ticking after the failed uploads of the
            // previous ticks.
            WebServiceFixture.WaitFor(() => Action("5").Perform == (int)ActionType.ANSWER, "the answered call");
        }

        /// <summary>
        /// The start program in a process of its own: the status upload names the entry assembly,
        /// which a test host does not have.
        /// </summary>
        [Fact]
        public void StartProgramUploadsTheStatusWithEachChange()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "S4BOCTI.exe") + "\" "
                + ws.BaseUrl + "/Switch/ " + ws.BaseUrl + "/OCTI/ alice pw") { UseShellExecute = false, RedirectStandardOutput = true };
            // Points the separate program at this test's calls file.
            info.EnvironmentVariables["S4B_CALLS_FILE"] = CallsFile;
            StringBuilder output = new StringBuilder();
            Func<string> status = () => ws.Read("alice", ".status.json");
            using (Process program = Process.Start(info))
            {
                // Output arrives on another thread, so writes and reads of the builder share one
                // lock.
                program.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                program.BeginOutputReadLine();
                try
                {
                    WriteCalls("5|ctdIncoming|ctsOffering|tel:+4930123|sip:alice@example.local");
                    // The uploaded status is JSON; the test waits for action 10 on call 5 after
                    // writing it as offering.
                    WebServiceFixture.WaitFor(() => status().Contains("\"Perform\":10,\"Call\":{\"CallId\":\"5\""), "the ringing call");
                    Assert.Contains("\"CallerNumber\":{\"Number\":\"+4930123\"", status());
                    Assert.Contains("\"OCTIVersion\":\"1.0.0.0\"", status());

                    ws.AddCommand("alice", "Perform=ACTION_ANSWERCALL&CallId=5");
                    WebServiceFixture.WaitFor(() => status().Contains("\"Perform\":20,\"Call\":{\"CallId\":\"5\""), "the answered call");
                    // Answering the call rewrites the calls file, so its first line is now
                    // connected.
                    Assert.StartsWith("5|ctdIncoming|ctsConnected|", CallLines()[0]);

                    // settings are read again on the CRM's command
                    ws.WriteParticipant("alice", "/OCTI2/OpenCTI.asmx/", "44", "9");
                    // Changing alice's outside prefix to "9" shows up in the program's log as a
                    // changed ExternalDigit only if the settings are fetched again after this
                    // command.
                    ws.AddCommand("alice", "Perform=100");
                    WebServiceFixture.WaitFor(() => { lock (output) return output.ToString().Contains("Changing registry value ExternalDigit from '0' to '9'"); }, "the settings read again");
                }
                finally
                {
                    // The fixture is shared by the whole class, so alice's outside prefix goes
                    // back to "0" even when a wait fails.
                    ws.WriteParticipant("alice", "/OCTI2/OpenCTI.asmx/", "44", "0");
                    program.Kill();
                    program.WaitForExit();
                }
            }
        }

        /// <summary>
        /// Leaves the poll timer running on nothing: no URL, no settings.
        /// </summary>
        private static void StopPolling()
        {
            S4BOCTI.WebServiceURL = "";
            S4BOCTI.Settings = null;
            // Settings is cleared again after the pause, so a value stored while the pause lasted
            // does not carry over to the next test.
            Thread.Sleep(1500);
            S4BOCTI.Settings = null;
        }

        public override void Dispose()
        {
            // Runs after every test, before the base class cleans up.
            StopPolling();
            base.Dispose();
        }
    }
}
