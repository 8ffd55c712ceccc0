using log4net;
using System;
using System.Reflection;

namespace S4BOCTILib.Domain.Entities
{
    /// <summary>
    /// The object to store an ended call
    /// </summary>
    public class EndedCall
    {
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The id of the call that has ended. The call is only placed in the list if it has not ended before
        /// </summary>
        public string callId { get; set; }

        /// <summary>
        /// Time when the call has been recognized as ended. The entry is removed after a given amount of time.
        /// </summary>
        public DateTime callEnded { get; set; }
    }
}
