/*
 * Keeps a list of calls marked as ended, each stamped with the local time it was added, and purges
 * the ones older than sixty seconds. addIfNec adds a call id once, and removeOuttimed asks
 * S4BOCTI.removeCall to drop each expired call before taking it out of this list. Both methods
 * return true only when they changed something, and both log and swallow any exception.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Reflection;
using S4BOCTILib.Domain.Entities;

namespace S4BOCTILib.Domain.Aggregates
{
    public class EndedCalls:List<EndedCall>
    {
        private static readonly ILog log =
                  LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public EndedCalls()
            : base()
        {

        }

        public EndedCalls(IEnumerable<EndedCall> collection)
            : base()
        {
            this.AddRange(collection);
        }

        /// <summary>
        /// Expired entries are collected first and removed after the loop, because removing from a
        /// List while a foreach is enumerating it throws InvalidOperationException.
        /// </summary>
        public Boolean removeOuttimed()
        {
            
            Boolean change = false;
            try
            {
                List<EndedCall> removeList = new List<EndedCall>();
                foreach (EndedCall endedCall in this)
                {
                    TimeSpan diff = DateTime.Now.Subtract(endedCall.callEnded);
                    // The test is strictly greater than 60, so an entry that ended exactly 60
                    // seconds ago stays until a later pass.
                    if (diff.TotalSeconds>60)
                    {
                        log.Warn("Call " + endedCall.callId + " has beend ended "+ diff.TotalSeconds + " ago and will be removed...");
                        if ( S4BOCTILib.S4BOCTI.removeCall(endedCall.callId))
                        {
                            log.Debug("Call "+endedCall.callId+" successfully removed after timeout");
                            change = true;
                        }
                        else
                        {
                            log.Debug("Call " + endedCall.callId + " can not be found (and be removed) after timeout");
                        }
                        
                        // The entry is queued even when removeCall returns false, so an unknown
                        // call id does not linger here; only the return value differs.
                        removeList.Add(endedCall);
                    }
                }
                foreach (EndedCall endedCall in removeList)
                {
                    this.Remove(endedCall);
                }

                
            }
            catch (Exception ex)
            {
                // If an exception stops the first loop, no entries leave this list, but calls
                // already passed to removeCall stay removed.
                log.Error("Error removing outtimed ended calls", ex);
            }

            return change;
        }

        public Boolean addIfNec (String callid)
        {
            Boolean change = false;
            try
            {
                //check if callid has been added
                Boolean found = false;
                foreach (EndedCall endedCall in this)
                {
                    // Ids are compared with ordinal string equality, so a null callid matches an
                    // entry whose id is null.
                    if (endedCall.callId == callid)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    EndedCall newEndedCall = new EndedCall();
                    newEndedCall.callId = callid;
                    newEndedCall.callEnded = DateTime.Now;
                    this.Add(newEndedCall);
                    change = true;
                }



            }
            catch(Exception ex){
                log.Error("Error adding outtimed ended call",ex);
            }

            return change;
        }
        public void logMe ()
        {
            Int32 cnt = 0;
            foreach (EndedCall endedCall in this)
            {
                // cnt is the zero-based position, printed first even though it is argument {2}.
                log.Debug(String.Format("EndedCall {2}: Call {0} ended {1}", endedCall.callId, endedCall.callEnded,cnt));
                cnt++;
            }
        }
    }
}
