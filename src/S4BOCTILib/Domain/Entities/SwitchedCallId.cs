using log4net;
using OpenCTILibrary.Domain.Entities;
using System.Reflection;

namespace S4BOCTILib.Domain.Entities
{
    /// <summary>
    /// The object to store switched calls
    /// </summary>
    public class SwitchedCallId
    {
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The call id assigned by s4b
        /// </summary>
        public string callIdS4B { get; set; }

        /// <summary>
        /// The call id assigned by salesforce
        /// </summary>
        public string callIdSF { get; set; }

        /// <summary>
        /// The action this switch_ set is related to. It is necessary to get the new callId into the managed action
        /// </summary>
        public OpenCTIObject_Action action { get; set; }

        /// <summary>
        /// Only stores the pair. Checking for duplicates is up to the code that adds the entry to
        /// the list.
        /// </summary>
        public SwitchedCallId(string callid_s4b, string callid_sf, OpenCTIObject_Action anAction)
        {
            callIdS4B = callid_s4b;
            callIdSF = callid_sf;
            action = anAction;

            log.Info("From now on the S4B-CallId " + callIdS4B + " will be transformed to SF-Managed CallId " + callIdSF + ".");
        }
    }
}
