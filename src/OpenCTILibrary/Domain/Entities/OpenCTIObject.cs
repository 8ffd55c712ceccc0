using System.Collections.Generic;
using System.Reflection;
using OpenCTILibrary.Domain.Aggregates;

namespace OpenCTILibrary.Domain.Entities
{
    /// <summary>
    /// The whole client status that is uploaded to the web service: a head with settings and the
    /// actions of the managed calls.
    /// </summary>
    public class OpenCTIObject
    {
        private static log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public OpenCTIObject_Head Head { get; set; } = new OpenCTIObject_Head();
        public OpenCTIObject_Actions Actions { get; set; } = new OpenCTIObject_Actions();

        public void logMe(string caption)
        {
            log.Debug(caption);
            foreach (KeyValuePair<string, string> kv in Head.OCTISettings)
            {
                log.Debug("  Setting " + kv.Key + " = " + kv.Value);
            }
            Actions.logMe();
        }
    }

    public class OpenCTIObject_Head
    {
        public Dictionary<string, string> OCTISettings { get; set; } = new Dictionary<string, string>();
    }
}
