/*
 * Holds pairings between a call id kept in callIdSF and one kept in callIdS4B, and answers lookups
 * by scanning the list in order. Each lookup returns the first matching entry's data. The string
 * lookups return an empty string when nothing matches, and the object lookups return null. All
 * results are reported through one shared static log4net logger.
 */
namespace S4BOCTILib.Domain.Aggregates
{
    using S4BOCTILib.Domain.Entities;
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    public class SwitchedCallIds : List<SwitchedCallId>
    {
        private static log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public SwitchedCallIds()
        {
        }


        public SwitchedCallIds(IEnumerable<SwitchedCallId> collection)
        {
            AddRange(collection);
        }

        /// <summary>
        /// Compares callIdSF against the argument and returns the paired callIdS4B. Duplicate SF
        /// ids resolve to the earliest entry.
        /// </summary>
        public string getS4BCallIdFor(string callid_sf)
        {
            string s4bid = "";
            foreach (var callid in this)
            {
                if (callid.callIdSF == callid_sf)
                {
                    s4bid = callid.callIdS4B;
                    break;
                }
            }
            return s4bid;
        }

        /// <summary>
        /// Mirrors getS4BCallIdFor with the match on callIdS4B and the result taken from callIdSF.
        /// </summary>
        public string getSFCallIdFor(string callid_s4b)
        {
            string sfid = string.Empty;
            foreach (var callid in this)
            {
                if (callid.callIdS4B == callid_s4b)
                {
                    sfid = callid.callIdSF;
                    break;
                }
            }
            return sfid;
        }

        /// <summary>
        /// Only s4b_callid decides the match. If the first entry with that S4B id has a different
        /// callIdSF, it is still returned and a warning is logged. Null means no entry has that S4B
        /// id.
        /// </summary>
        public SwitchedCallId getSwitchedCallId(string s4b_callid, string sf_callid)
        {
            SwitchedCallId switched_cid = null;
            foreach (var cid in this)
            {
                if (cid.callIdS4B == s4b_callid)
                {
                    if (cid.callIdSF == sf_callid)
                    {
                        log.Debug("Switch from managed CallId " + sf_callid + " to S4B CallId " + s4b_callid + " already exists");
                        switched_cid = cid;
                        break;
                    }
                    else
                    {
                        log.Warn("Switch to S4B CallId " + cid.callIdS4B + " found. But the managed CallID " + cid.callIdSF + " seems to have changed to " + sf_callid);
                        switched_cid = cid;
                        break;
                    }
                }
            }
            return switched_cid;
        }

        /// <summary>
        /// An entry with a matching S4B id but a null action is logged as an error and skipped, so
        /// the scan goes on to later entries with the same id. Returns null if none of them carries
        /// an action.
        /// </summary>
        public OpenCTILibrary.Domain.Entities.OpenCTIObject_Action getActionForS4BCallId(string s4b_callid)
        {
            OpenCTILibrary.Domain.Entities.OpenCTIObject_Action action = null;
            foreach (var cid in this)
            {
                if (cid.callIdS4B == s4b_callid)
                {
                    if (cid.action != null)
                    {
                        log.Debug("Found and use Action " + cid.action.Call.CallId + "  for S4B CallId " + s4b_callid + "...");
                        action = cid.action;
                        break;
                    }
                    else
                    {
                        log.Error("NULL Action in managed Switched CallIds for S4B CallId " + s4b_callid);
                    }
                }
            }
            return action;
        }

        /// <summary>
        /// Writes one debug line per entry, numbered from 1 in list order.
        /// </summary>
        public void logMe()
        {
            var i = 0;
            foreach (var si in this)
            {
                i++;
                log.Debug(string.Format("SwitchedCallIds {2}: exteral S4B CallId {1} is switched to {0} ", si.callIdSF, si.callIdS4B, i));
            }
        }
    }
}
