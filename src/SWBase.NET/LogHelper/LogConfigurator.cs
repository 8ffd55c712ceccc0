using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;

namespace SWBase.NET.LogHelper
{
    /// <summary>
    /// log4net set-up for the programs that host the libraries.
    /// </summary>
    public static class LogConfigurator
    {
        /// <summary>
        /// Sends all log output from the given level on to the console.
        /// </summary>
        public static void ConfigureConsole(Level level)
        {
            PatternLayout layout = new PatternLayout("%date{HH:mm:ss,fff} %-5level %logger{1} - %message%newline%exception");
            layout.ActivateOptions();
            ConsoleAppender appender = new ConsoleAppender();
            appender.Layout = layout;
            appender.Threshold = level;
            appender.ActivateOptions();
            BasicConfigurator.Configure(appender);
        }
    }
}
