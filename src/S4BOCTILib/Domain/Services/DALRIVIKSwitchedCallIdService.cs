/*
 * Links a softphone call to an existing managed action when their call ids differ, and records
 * each such pairing. checkForCallIdSwitch walks the actions in order and stops at the first hit:
 * the same id, an outgoing placeholder id "0", or a same-direction call whose number matches.
 * Number matching goes through matchesTelNoForSwitchDetection, which uses onlyDigits and
 * withoutLeadingZeroes. A number match adds or refreshes an entry in the SwitchedCallIds
 * collection the caller passes in, and transformCallId later reads that collection to map a
 * managed id back to the softphone id. The service keeps no state of its own; all mapping state
 * lives in that collection.
 */
using CDCOCTILib.Domain.Aggregates;
using CDCOCTILib.Domain.Services;
using log4net;
using OpenCTILibrary.Domain.Aggregates;
using OpenCTILibrary.Domain.Entities;
using OpenCTIS4BLibrary;
using S4BOCTILib.Domain.Aggregates;
using S4BOCTILib.Domain.Entities;
using S4BOCTILib.Domain.Services;
using System;
using System.Reflection;

namespace S4BOCTILib.Domain.Services
{
    /// <summary>
    /// Detects calls whose CallId differs between s4b and the managed call and maps the CallIds onto each other
    /// </summary>
    public class DALRIVIKSwitchedCallIdService
    {
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// Returns the first matching action in list order, or null when none matches. The caller's
        /// objects are changed in place: a "0" id is overwritten, and number matches are recorded
        /// in switchedcallids. Direction is compared by the raw TH_CallDirection values on both
        /// sides.
        /// </summary>
        public OpenCTIObject_Action checkForCallIdSwitch(CallInfo s4bcall, OpenCTIObject_Actions actions, SwitchedCallIds switchedcallids)
        {
            OpenCTIObject_Action myAction = null;

            log.Debug("Checking for switched CallIds...");
            //is an action existing that we can use?
            foreach (OpenCTIObject_Action action in actions)
            {
                if (action.Call != null)
                {
                    // An identical id means no switch, so the action is returned without recording
                    // anything in switchedcallids.
                    if (action.Call.CallId == s4bcall.CallId)
                    {
                        log.Warn("Found identical CallId in Switched..Check.");
                        myAction = action;
                        break;
                    }
                    else if (s4bcall.CallDirection == (int)TH_CallDirection.ctdOutgoing &&
                             action.Call.CallDirection == (int)TH_CallDirection.ctdOutgoing &&
                             action.Call.CallId == "0")
                    {
                        log.Warn("Found CallId 0 in outgoing Call at Switched..Check.");
                        // An outgoing managed call that still carries the placeholder id "0" takes
                        // the softphone id, so later polls find it by plain id comparison. No
                        // switch entry is made in this case.
                        action.Call.CallId = s4bcall.CallId;
                        myAction = action;
                        break;
                    }
                    else if (s4bcall.CallDirection == (int)TH_CallDirection.ctdOutgoing &&
                             action.Call.CallDirection == (int)TH_CallDirection.ctdOutgoing)
                    {
                        // Outgoing calls are matched on the managed dialed number. When the number
                        // does not match, the loop moves on to the next action; the incoming
                        // branch is not tried.
                        if (matchesTelNoForSwitchDetection(s4bcall.CallURI, action.Call.DialedNumber))
                        {
                            // An existing entry for this id pair is refreshed with the current ids
                            // and action instead of a second entry being added, so repeated polls
                            // of the same call keep a single entry.
                            SwitchedCallId alreadySwitchedCall = switchedcallids.getSwitchedCallId(s4bcall.CallId, action.Call.CallId);
                            if (alreadySwitchedCall == null)
                            {
                                alreadySwitchedCall = new SwitchedCallId(s4bcall.CallId, action.Call.CallId, action);
                                switchedcallids.Add(alreadySwitchedCall);
                            }
                            else
                            {
                                alreadySwitchedCall.callIdS4B = s4bcall.CallId;
                                alreadySwitchedCall.callIdSF = action.Call.CallId;
                                alreadySwitchedCall.action = action;
                            }
                            myAction = action;
                            break;
                        }
                    }
                    else if (s4bcall.CallDirection == (int)TH_CallDirection.ctdIncoming &&
                             action.Call.CallDirection == (int)TH_CallDirection.ctdIncoming &&
                             matchesTelNoForSwitchDetection(s4bcall.CallURI, action.Call.CallerNumber))
                    {
                        // Reached only when the managed caller number matches. The entry is
                        // created or refreshed exactly as in the outgoing branch.
                        SwitchedCallId alreadySwitchedCall = switchedcallids.getSwitchedCallId(s4bcall.CallId, action.Call.CallId);
                        if (alreadySwitchedCall == null)
                        {
                            alreadySwitchedCall = new SwitchedCallId(s4bcall.CallId, action.Call.CallId, action);
                            switchedcallids.Add(alreadySwitchedCall);
                        }
                        else
                        {
                            alreadySwitchedCall.callIdS4B = s4bcall.CallId;
                            alreadySwitchedCall.callIdSF = action.Call.CallId;
                            alreadySwitchedCall.action = action;
                        }
                        myAction = action;
                        break;
                    }
                }
            }

            return myAction;
        }

        /// <summary>
        /// Three comparisons, from strict to loose: trimmed text, digits only, then digits without
        /// leading zeros. Each one is tried against both Number and LocalNumber. Example: "+49 30
        /// 123" and "004930123" both reduce to "4930123" at the last step. An S4B no that reduces to
        /// nothing matches no number at the last two steps. Any exception is logged and gives false.
        /// </summary>
        private bool matchesTelNoForSwitchDetection(string s4b_no, OpenCTIObject_Number sf_no)
        {
            // nextComparisonNec turns false at the first step that passes, so the looser
            // comparisons after it are skipped.
            bool retValue = false;
            bool nextComparisonNec = true;

            try
            {
                if (!string.IsNullOrEmpty(s4b_no))
                {
                    if (sf_no != null)
                    {
                        if (nextComparisonNec)
                        {
                            // A null Number or LocalNumber makes Trim throw. The catch below then
                            // logs the error and the method returns false.
                            if (s4b_no.Trim() == sf_no.Number.Trim() ||
                                s4b_no.Trim() == sf_no.LocalNumber.Trim())
                            {
                                retValue = true;
                                nextComparisonNec = false;
                            }
                        }

                        if (nextComparisonNec)
                        {
                            // The non-empty check stops a number with no digits at all from
                            // matching a managed number that also has none.
                            if (onlyDigits(s4b_no) != "" &&
                                (onlyDigits(s4b_no) == onlyDigits(sf_no.Number) ||
                                 onlyDigits(s4b_no) == onlyDigits(sf_no.LocalNumber)))
                            {
                                retValue = true;
                                nextComparisonNec = false;
                            }
                        }

                        if (nextComparisonNec)
                        {
                            if (withoutLeadingZeroes(s4b_no) != "" &&
                                (withoutLeadingZeroes(s4b_no) == withoutLeadingZeroes(sf_no.Number) ||
                                 withoutLeadingZeroes(s4b_no) == withoutLeadingZeroes(sf_no.LocalNumber)))
                            {
                                retValue = true;
                                nextComparisonNec = false;
                            }
                        }
                    }
                    else
                    {
                        log.Warn("No number object to check against S4B no.");
                    }
                }
                else
                {
                    log.Warn("No S4B no to check against number object");
                }
                // sf_no is dereferenced in both log lines, so a null sf_no ends in the catch, and
                // the method still returns false.
                if (retValue)
                {
                    log.Debug("Number from S4B " + s4b_no + " matches with number in managed call " + sf_no.Number + "/" + sf_no.LocalNumber);
                }
                else
                {
                    log.Debug("Number from S4B " + s4b_no + " does not match with number in managed call " + sf_no.Number + "/" + sf_no.LocalNumber);
                }
            }
            catch (Exception e)
            {
                log.Error("Error checking matches the TelNo for the Switch Detection", e);
            }
            return retValue;
        }

        private string withoutLeadingZeroes(string no)
        {
            string newString = string.Empty;
            // Non-digits are dropped before the scan, so "+0049 30" becomes "004930" and then
            // "4930". An empty input, or one made only of zeros, gives an empty string.
            no = this.onlyDigits(no);
            bool startRun = false;

            // startRun flips at the first non-zero digit, and every zero after it is kept, so
            // "40030" stays "40030".
            foreach (char c in no)
            {
                if (startRun)
                {
                    newString += c.ToString();
                }
                else
                {
                    if (c != '0')
                    {
                        newString += c.ToString();
                        startRun = true;
                    }
                }
            }
            return newString;
        }

        private string onlyDigits(string no)
        {
            string newString = string.Empty;
            // Char.IsDigit also accepts non-ASCII decimal digits. A null no makes the foreach
            // throw.
            foreach (char c in no)
            {
                if (Char.IsDigit(c))
                {
                    newString += c.ToString();
                }
            }
            return newString;
        }


        /// <summary>
        /// Maps a managed call id to the recorded softphone id; for example, managed "abc" paired
        /// with softphone "17" gives "17". When the lookup gives null or empty, the id passed in is
        /// returned unchanged.
        /// </summary>
        internal string transformCallId(SwitchedCallIds switchedCallIds, string callID)
        {
            string newCallId = callID;
            string s4bCallId = switchedCallIds.getS4BCallIdFor(callID);
            if (!string.IsNullOrEmpty(s4bCallId))
            {
                log.Debug("Instead of SF CallId " + callID + " the S4B CallId " + s4bCallId + " will be used for the DALRIVIK Call.");
                newCallId = s4bCallId;
            }
            return newCallId;
        }
    }
}
