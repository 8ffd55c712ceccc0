using System;

namespace OpenCTILibrary.Domain.Entities
{
    /// <summary>
    /// A command of the CRM as the web service delivers it.
    /// </summary>
    public class OpenCTICommand
    {
        /// <summary>
        /// The web service's command to read the settings again.
        /// </summary>
        public const int CMD_REFRESH_SETTINGS = 100;

        /// <summary>
        /// Commands older than this, by the server's clock, are obsolete.
        /// </summary>
        public const int MAX_AGE_IN_SECONDS = 30;

        public string CommandId { get; set; }
        public string CallId { get; set; }
        public int Perform { get; set; }
        public string Number { get; set; }
        public string ObjectId { get; set; }
        public string ObjectName { get; set; }
        public string ObjectType { get; set; }

        /// <summary>
        /// The server's time when the command was made.
        /// </summary>
        public DateTime Created { get; set; }

        /// <summary>
        /// A command is obsolete when it is older than MAX_AGE_IN_SECONDS by the server's clock,
        /// that is the local time less serverDelta (local minus server time).
        /// </summary>
        public bool isObsolete(TimeSpan serverDelta, out string reason)
        {
            double age = DateTime.Now.Subtract(serverDelta).Subtract(Created).TotalSeconds;
            bool retval = age > MAX_AGE_IN_SECONDS;
            reason = retval ? "made " + Math.Round(age) + " s ago by the server's clock" : "";
            return retval;
        }
    }
}
