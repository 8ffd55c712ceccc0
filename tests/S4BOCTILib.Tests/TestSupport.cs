using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using OpenCTILibrary.Domain.Entities;
using S4BOCTILib;
using S4BOCTILib.Domain.Services;
using Xunit;

// The code under test keeps its state in static fields and in the registry: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace S4BOCTILib.Tests
{
    /// <summary>
    /// Keeps an HKEY_CURRENT_USER key as it was: the key is saved when the guard is made (and
    /// created with its OCTI area where create is set) and put back on Dispose.
    /// </summary>
    public sealed class RegistryGuard : IDisposable
    {
        private readonly string path;
        private readonly Dictionary<string, Dictionary<string, object>> saved;

        public RegistryGuard(string path, bool create = true)
        {
            this.path = path;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
            {
                if (key != null)
                {
                    saved = new Dictionary<string, Dictionary<string, object>>();
                    Save(key, "");
                }
            }
            if (create) Registry.CurrentUser.CreateSubKey(path + @"\OCTI").Close();
        }

        private void Save(RegistryKey key, string sub)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (string name in key.GetValueNames()) values[name] = key.GetValue(name);
            saved[sub] = values;
            foreach (string child in key.GetSubKeyNames())
            {
                using (RegistryKey ck = key.OpenSubKey(child)) Save(ck, sub + @"\" + child);
            }
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(path, false);
            if (saved == null) return;
            foreach (KeyValuePair<string, Dictionary<string, object>> k in saved)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path + k.Key))
                {
                    foreach (KeyValuePair<string, object> v in k.Value) key.SetValue(v.Key, v.Value);
                }
            }
        }
    }

    /// <summary>
    /// A fresh S4B client call file, an empty managed call list and a guarded profile for each test.
    /// </summary>
    public abstract class S4BTestBase : IDisposable
    {
        protected readonly string CallsFile = Path.GetTempFileName();
        protected static readonly string ProfilePath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Mirage\Profiles", "CDCs4b", null);
        protected readonly RegistryGuard Profile = new RegistryGuard(ProfilePath);

        protected S4BTestBase()
        {
            Environment.SetEnvironmentVariable("S4B_CALLS_FILE", CallsFile);
            S4BOCTI.OpenCTIObject.Actions.Clear();
            S4BBaseService.cutAtInbound = "";
            S4BBaseService.addPrefixInbound = "";
            S4BBaseService.addAdditionalParametersIncoming = "";
            S4BBaseService.useCallerID = false;
        }

        protected string[] CallLines()
        {
            return File.ReadAllLines(CallsFile);
        }

        protected void WriteCalls(params string[] lines)
        {
            File.WriteAllLines(CallsFile, lines);
        }

        protected static OpenCTIObject_Action Action(string callId)
        {
            return S4BOCTI.getActionByCallID(callId);
        }

        public virtual void Dispose()
        {
            S4BOCTI.OpenCTIObject.Actions.Clear();
            Profile.Dispose();
            File.Delete(CallsFile);
        }
    }
}

namespace S4BOCTILib.Tests
{
    /// <summary>
    /// Keeps what the code logs, for the tests that read it.
    /// </summary>
    public static class LogCapture
    {
        private static readonly log4net.Appender.MemoryAppender appender = Configure();

        private static log4net.Appender.MemoryAppender Configure()
        {
            log4net.Appender.MemoryAppender memory = new log4net.Appender.MemoryAppender();
            log4net.Config.BasicConfigurator.Configure(memory);
            return memory;
        }

        public static void Clear()
        {
            appender.Clear();
        }

        public static List<string> Messages()
        {
            return new List<log4net.Core.LoggingEvent>(appender.GetEvents()).ConvertAll(e => e.RenderedMessage);
        }
    }
}
