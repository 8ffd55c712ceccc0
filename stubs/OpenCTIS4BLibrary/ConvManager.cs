// STAND-IN: the Skype for Business client is a host program that cannot run here. This plain
// stand-in keeps the client's calls in a text file instead, one call a line:
//   id|direction|state|remote URI|own URI
// direction and state are TH_CallDirection and TH_CallState names or numbers. The file is
// S4B_CALLS_FILE, by default s4b-calls.txt in the temp folder. It is read again at each
// GetCallInfos, so a person rings, answers or ends a call by editing it; MakeCall, AnswerCall,
// HoldCall and DropCall write their change into it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OpenCTIS4BLibrary
{
    public class ConvManager
    {
        private static readonly object fileLock = new object();

        public bool IsConnected { get; private set; }

        public static string CallsFile
        {
            get { return Environment.GetEnvironmentVariable("S4B_CALLS_FILE") ?? Path.Combine(Path.GetTempPath(), "s4b-calls.txt"); }
        }

        public bool ConnectToS4B()
        {
            IsConnected = true;
            return IsConnected;
        }

        public List<CallInfo> GetCallInfos()
        {
            lock (fileLock) return readCalls();
        }

        /// <summary>
        /// Starts an outgoing call and gives its id.
        /// </summary>
        public int MakeCall(string number)
        {
            lock (fileLock)
            {
                List<CallInfo> calls = readCalls();
                int id = calls.Select(c => Int32.TryParse(c.CallId, out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
                calls.Add(new CallInfo { CallId = id.ToString(), CallDirection = (int)TH_CallDirection.ctdOutgoing, CallState = (int)TH_CallState.ctsOnHook, CallURI = number, MyURI = "" });
                writeCalls(calls);
                return id;
            }
        }

        public int AnswerCall(string callId) { return setState(callId, TH_CallState.ctsConnected); }
        public int HoldCall(string callId) { return setState(callId, TH_CallState.ctsOnHold); }
        public int DropCall(string callId) { return setState(callId, TH_CallState.ctsTerminated); }

        public int SetAvailability(string availability)
        {
            return 0;
        }

        /// <summary>
        /// 0 when the call is known and got the new state, 1 otherwise.
        /// </summary>
        private int setState(string callId, TH_CallState state)
        {
            lock (fileLock)
            {
                List<CallInfo> calls = readCalls();
                CallInfo call = calls.FirstOrDefault(c => c.CallId == callId);
                if (call == null) return 1;
                call.CallState = (int)state;
                writeCalls(calls);
                return 0;
            }
        }

        private static List<CallInfo> readCalls()
        {
            List<CallInfo> calls = new List<CallInfo>();
            if (!File.Exists(CallsFile)) return calls;
            foreach (string line in File.ReadAllLines(CallsFile))
            {
                string[] f = line.Split('|');
                if (f.Length < 5 || f[0].Trim() == "") continue;
                calls.Add(new CallInfo
                {
                    CallId = f[0].Trim(),
                    CallDirection = (int)Enum.Parse(typeof(TH_CallDirection), f[1].Trim(), true),
                    CallState = (int)Enum.Parse(typeof(TH_CallState), f[2].Trim(), true),
                    CallURI = f[3].Trim(),
                    MyURI = f[4].Trim()
                });
            }
            return calls;
        }

        private static void writeCalls(List<CallInfo> calls)
        {
            File.WriteAllLines(CallsFile, calls.Select(c => c.CallId + "|" + (TH_CallDirection)c.CallDirection + "|" + (TH_CallState)c.CallState + "|" + c.CallURI + "|" + c.MyURI));
        }
    }
}
