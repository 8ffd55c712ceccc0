/*
 * A list of key and value settings, with lookup by key and a debug dump of every entry.
 */
using System.Collections.Generic;
using System.Reflection;
using OpenCTILibrary.Domain.Entities;

namespace OpenCTILibrary.Domain.Aggregates
{
    public class OpenCTISettings : List<OpenCTISetting>
    {
        private static log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public OpenCTISettings(IEnumerable<OpenCTISetting> collection)
        {
            AddRange(collection);
        }

        /// <summary>
        /// The first setting with this key, or null.
        /// </summary>
        public OpenCTISetting this[string key]
        {
            // Keys are compared exactly and case-sensitively. Find walks the list in order, so a
            // later setting with a duplicate key is never returned here.
            get { return Find(s => s.Key == key); }
        }

        public void logMe(string caption)
        {
            log.Debug(caption);
            foreach (OpenCTISetting s in this)
            {
                // Each setting goes on its own line below the caption, indented by two spaces and
                // in list order, with its value logged as it is.
                log.Debug("  " + s.Key + " = " + s.Value);
            }
        }
    }
}
