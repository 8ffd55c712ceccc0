using System;
using System.Reflection;
using System.Threading;
using log4net.Core;
using SWBase.NET.LogHelper;

namespace S4BOCTIHost
{
    /// <summary>
    /// The start program: logs to the console, creates S4BOCTI with the arguments of its command
    /// line (switchurl url user password fullversion shortversion proxy_url proxy_user proxy_pw
    /// addAdditionalParametersIncoming; those not given are empty, so the registry's values apply,
    /// and the versions default to this assembly's) and runs until Ctrl+C.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            LogConfigurator.ConfigureConsole(Level.Debug);
            string[] a = new string[10];
            for (int i = 0; i < a.Length; i++) a[i] = i < args.Length ? args[i] : "";
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if (a[4] == "") a[4] = version;
            if (a[5] == "") a[5] = version;

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            new S4BOCTILib.S4BOCTI(a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8], a[9]);
            stop.WaitOne();
        }
    }
}
