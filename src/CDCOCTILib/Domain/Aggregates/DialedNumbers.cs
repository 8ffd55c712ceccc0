/*
 * Keeps a short-lived record of dialed numbers, so that a number counts as a repeat only within a
 * ten-second window. checkAndAddIfNec is the single entry point: it prunes expired entries, looks
 * for the number, and adds it when absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CDCOCTILib.Domain.Entities;

namespace CDCOCTILib.Domain.Aggregates
{
    public class DialedNumbers: List<DialedNumber>
    {
        /// <summary>
        /// An entry older than this many seconds (strictly more) is dropped and no longer blocks a
        /// redial.
        /// </summary>
        private const int MAX_SECONDS_FOR_DIALED_NUMBER = 10;

        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public DialedNumbers()
        {
        }

        public DialedNumbers(IEnumerable<DialedNumber> collection)
        {
            AddRange(collection);
        }

        /// <summary>
        /// Returns false when the number was dialed within the window; otherwise it records the
        /// number with the current local time and returns true. Example: an entry 4 s old blocks
        /// the number; an entry 12 s old is removed and the number is added again. An exception is
        /// logged and the current retval is returned.
        /// </summary>
        public bool checkAndAddIfNec(string theNumber)
        {
            bool retval = true;
            try
            {
                int i = 0;
                while(i<Count)
                {
                    TimeSpan ts = DateTime.Now.Subtract(this[i].dialedAt);
                    if (ts.TotalSeconds > MAX_SECONDS_FOR_DIALED_NUMBER)
                    {
                        log.Debug("The DialedNumber " + this[i].theDialedNumber + " (" + ts.TotalSeconds + " seconds ago)  is now removed from the management.");
                        // i is not advanced here, because the next entry has shifted into slot i.
                        RemoveAt(i);
                    }
                    else
                    {
                        if (this[i].theDialedNumber == theNumber)
                        {
                            log.Debug("Number " + theNumber+ " has been already dialed "+ts.TotalSeconds+" seconds ago");
                            retval = false;
                            // Stopping early leaves any later expired entries for a later call to
                            // prune.
                            break; //while
                        }

                        i++;
                    }
                }
                if (retval)
                {
                    DialedNumber newdn = new DialedNumber();
                    newdn.dialedAt = DateTime.Now;
                    newdn.theDialedNumber = theNumber;
                    Add(newdn);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error checking and adding DialedNumber", ex);
            }
            return retval;
        }
    }
}
