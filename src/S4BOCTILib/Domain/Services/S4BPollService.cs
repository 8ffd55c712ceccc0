/*
 * Turns each call the softphone reports into a managed call action, and on every poll keeps that
 * action's state and numbers in step with the softphone. PollS4BConversations hands each CallInfo
 * to SyncIncomingCall, together with the global action list, the ended-call list and the
 * switched-id collection. SyncIncomingCall finds the matching action by id, by a recorded id
 * switch or by number through DALRIVIKSwitchedCallIdService. It then either creates an action for
 * a live call or moves the existing action's Perform value to follow the reported call state.
 * SetNumberAndAlt builds each number object, applying the inbound settings from S4BBaseService and
 * parsing the result with S4BPhoneNumber, whose static local rules must already be set.
 */
using CDCOCTILib.Domain.Aggregates;
using CDCOCTILib.Domain.Services;
using log4net;
using OpenCTILibrary.Domain.Aggregates;
using OpenCTILibrary.Domain.Services;
using S4BOCTILib.Domain.Aggregates;
using S4BOCTILib.Domain.Entities;
using OpenCTILibrary.Domain.Entities;
using OpenCTIS4BLibrary;
using System.Reflection;
using System;

namespace S4BOCTILib.Domain.Services
{
    /// <summary>
    /// For every call of s4b conversation, this will create an OpenCTI-Object and sync the call with SalesForce
    /// </summary>
    public class S4BPollService
    {
        /// <summary>
        /// Keyed by the DALRIVIK call list and kept for the lifetime of this service instance, so state
        /// carries over between polls.
        /// </summary>
        private DALRIVIKCalls callList = new DALRIVIKCalls();
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Pull the callInfos of an s4b conversation and sync them with salesforce.
        /// </summary>
        /// <param name="s4bConvManager">The conversation to use.</param>
        /// <param name="endedCalls">The calls that have ended already.</param>
        /// <returns>true if something has changed</returns>
        public bool PollS4BConversations(ConvManager s4bConvManager, EndedCalls endedCalls, DALRIVIKSwitchedCallIdService dalrivikSwitchedCallIdService, SwitchedCallIds switchedCallIds)
        {
            // Becomes true once at least one CallInfo has been handed on, whatever
            // SyncIncomingCall returned; it stays false when there were none.
            bool bRet = false;
            try
            {
                //get conversation
                foreach (CallInfo callInfo in s4bConvManager.GetCallInfos())
                {
                    // Every call is synced against the one global action list, so an action
                    // created or updated for one CallInfo is visible to the next one in the same
                    // poll. An exception that escapes stops the remaining calls; the catch logs
                    // it, and bRet is returned as set so far.
                    SyncIncomingCall(callInfo, S4BOCTI.OpenCTIObject.Actions, endedCalls, dalrivikSwitchedCallIdService, switchedCallIds);
                    bRet = true;
                }
            }
            catch (Exception e)
            {
                log.Error("Polling for S4B Conversations failed", e);
            }


            return bRet;
        }


        /// <summary>
        /// Fills number from a raw softphone URI. Number gets the adjusted text, and CountryCode,
        /// LocalNumber and AreaCode come from parsing that same text. phonenumber must not be null,
        /// because it is trimmed first.
        /// </summary>
        public void SetNumberAndAlt(OpenCTIObject_Number number, string phonenumber, bool isInbound = false, string cutAtInbound = "", string addPrefixInbound = "", string addAdditionalParametersIncoming = "")
        {
            // The input is trimmed once here, and every later step works on this trimmed copy.
            string phoneToStore = phonenumber.Trim();

            // Only inbound numbers are cut and prefixed, the cut first and then the prefix. With
            // cutAtInbound "00" and addPrefixInbound "+", "0049301234" becomes "+49301234"; a
            // number that does not start with "00" only gets the prefix.
            if (isInbound)
            {
                if (!string.IsNullOrEmpty(cutAtInbound))
                {
                    if (!string.IsNullOrEmpty(phoneToStore))
                    {
                        if (phoneToStore.StartsWith(cutAtInbound))
                        {
                            string phoneBefore = phoneToStore;
                            phoneToStore = phoneToStore.Substring(cutAtInbound.Length);
                            log.Debug("Cutting inbound number " + phoneBefore + " to " + phoneToStore + " to process.");
                        }
                    }
                }

                if (!string.IsNullOrEmpty(addPrefixInbound))
                {
                    string phoneBefore = phoneToStore;
                    phoneToStore = addPrefixInbound + phoneToStore;
                    log.Debug("Added prefix " + addPrefixInbound + " to inbound number " + phoneBefore + " to " + phoneToStore + " to process.");
                }
            }

            // Parameters are added whatever isInbound is; the callers pass them only for the side
            // that holds CallURI. The tel: and ; checks look at the untrimmed input, but the text
            // is appended to the value already cut and prefixed.
            if(!string.IsNullOrEmpty(addAdditionalParametersIncoming))
            {
                log.Debug(string.Format("An additional Parameter for Incoming calls {0} should be added to number {1}...", addAdditionalParametersIncoming, phonenumber));
                if(phonenumber.StartsWith("tel:"))
                {
                    if(!phonenumber.Contains(";"))
                    {
                        // A separator is inserted only when the parameter lacks one, so
                        // "tel:+4930123" with either "ext=5" or ";ext=5" gives
                        // "tel:+4930123;ext=5".
                        if(!addAdditionalParametersIncoming.StartsWith(";"))
                        {
                            phoneToStore = phoneToStore + ";" + addAdditionalParametersIncoming;
                        }
                        else
                        {
                            phoneToStore = phoneToStore + addAdditionalParametersIncoming;
                        }
                        log.Debug(string.Format("After adding the additional Parameters for Incoming calls the used phonenumber is {0}", phoneToStore));
                    }
                    else
                    {
                        log.Debug(string.Format("The phonenumber {0} already seems to have additional Parameters so nothing will be added.", phonenumber));
                    }
                }
                else
                {
                    log.Debug(string.Format("Nothing will be added for an additionalParameter can only be added to a number starting with tel:"));
                }
            }

            number.Number = phoneToStore;
            // Parsing relies on S4BPhoneNumber's static local rules, set through setLocalData. The
            // AreaCode that parse gives is always empty.
            S4BPhoneNumber phone = new S4BPhoneNumber(phoneToStore);
            number.AreaCode = phone.AreaCode;
            number.LocalNumber = phone.LocalNumber;
            number.CountryCode = phone.CountryCode;
        }


        /// <summary>
        /// Sync a call from s4b with a call from OpenCTI. This is done by linking the CallId. If no OpenCTI-Object with this CallId is found, a new one will be created.
        /// </summary>
        /// <param name="s4bcall">The S4B call</param>
        /// <param name="actions">The actions in use to sync the calls</param>
        /// <param name="endedCalls">Terminated calls are added here</param>
        /// <returns>true if something has changed</returns>
        public bool SyncIncomingCall(CallInfo s4bcall, OpenCTIObject_Actions actions, EndedCalls endedCalls, DALRIVIKSwitchedCallIdService dalrivikSwitchedCallIdService, SwitchedCallIds switchedCallIds)
        {
            // Stays true for every call handled without an exception, including an ended call that
            // is ignored; it is false only when the catch runs.
            bool bRet = false;

            try
            {
                log.Debug("###Syncing incoming calls...");
                log.Debug("  ###Actions:");
                // The three logMe calls dump the shared state before matching, so a single poll
                // can be traced.
                actions.logMe();
                log.Debug("  ###EndedCalls:");
                endedCalls.logMe();
                log.Debug("  ###SwitchedCallIds:");
                switchedCallIds.logMe();
                log.Debug("  ###now do syncing for all calls...");

                OpenCTIObject_Action theAction = null;
                // This first pass looks only at exact ids and at the outgoing placeholder "0". The
                // placeholder is not adopted while the softphone reports ctsTerminating.
                foreach (OpenCTIObject_Action action in actions)
                {
                    if (action.Call != null)
                    {
                        if (action.Call.CallId == s4bcall.CallId)
                        {
                            theAction = action;
                            log.Debug(string.Format("Found Action with CallId {0}.", s4bcall.CallId));
                            break;
                        }
                        else if (s4bcall.CallDirection == (int)TH_CallDirection.ctdOutgoing &&
                                 action.Call.CallDirection == (int)TH_CallDirection.ctdOutgoing &&
                                 action.Call.CallId == "0" &&
                                 s4bcall.CallState != (int)TH_CallState.ctsTerminating)
                        {
                            action.Call.CallId = s4bcall.CallId;
                            theAction = action;
                            log.Debug(string.Format("Found outgoing Action with empty CallId {0}.", action.Call.CallId));
                            break;
                        }
                    }
                }

                // Covers calls whose softphone id differs from the managed id, as recorded by
                // DALRIVIKSwitchedCallIdService.
                if (theAction == null)
                {
                    // Second pass: the softphone id is looked up in switchedCallIds regardless of
                    // call state, so an ending call whose id was recorded still reaches its
                    // action.
                    theAction = switchedCallIds.getActionForS4BCallId(s4bcall.CallId);
                }
                // Only where a new action would be made: an ended call is not matched by number.
                if (theAction == null &&
                    s4bcall.CallState != (int)TH_CallState.ctsTerminating &&
                    s4bcall.CallState != (int)TH_CallState.ctsTerminated)
                {
                    // The state test above also keeps the "0" branch of checkForCallIdSwitch,
                    // which has no state test of its own, away from ending calls.
                    theAction = dalrivikSwitchedCallIdService.checkForCallIdSwitch(s4bcall, actions, switchedCallIds);
                }

                //not yet managed?
                if (theAction == null)
                {
                    log.Debug("S4B call " + s4bcall.CallId + " is not managed yet:");
                    if (s4bcall.CallState != (int)TH_CallState.ctsTerminating &&
                        s4bcall.CallState != (int)TH_CallState.ctsTerminated)
                    {
                        //don't create a new Action for an ended call!
                        theAction = new OpenCTIObject_Action();
                        OpenCTIObject_Call newCall = new OpenCTIObject_Call();
                        // The softphone id becomes the managed id, so the next poll finds this
                        // action in the first pass.
                        newCall.CallId = s4bcall.CallId;
                        OpenCTIObject_Number callerNumber = new OpenCTIObject_Number();
                        OpenCTIObject_Number dialedNumber = new OpenCTIObject_Number();

                        // With useCallerID off, the remote URI is the caller and the own URI the
                        // dialed number; with it on, the two roles swap. The inbound cut, prefix
                        // and parameter settings always go to the side that holds CallURI.
                        // Outgoing calls use MyURI as caller and CallURI as dialed, with no
                        // inbound adjustments.
                        if (s4bcall.CallDirection == (int)TH_CallDirection.ctdIncoming)
                        {
                            newCall.CallDirection = (int)CallDirection.INBOUND;
                            if (!S4BBaseService.useCallerID)
                            {
                                SetNumberAndAlt(callerNumber, s4bcall.CallURI, true, S4BBaseService.cutAtInbound, S4BBaseService.addPrefixInbound, S4BBaseService.addAdditionalParametersIncoming);
                                SetNumberAndAlt(dialedNumber, s4bcall.MyURI);
                            }
                            else
                            {
                                SetNumberAndAlt(dialedNumber, s4bcall.CallURI, true, S4BBaseService.cutAtInbound, S4BBaseService.addPrefixInbound, S4BBaseService.addAdditionalParametersIncoming);
                                SetNumberAndAlt(callerNumber, s4bcall.MyURI);
                            }
                        }
                        else
                        {
                            newCall.CallDirection = (int)CallDirection.OUTBOUND;
                            SetNumberAndAlt(callerNumber, s4bcall.MyURI);
                            SetNumberAndAlt(dialedNumber, s4bcall.CallURI);
                        }

                        // The starting Perform follows the current state: offering, idle and
                        // on-hook give ring; connected gives answer at once and reports it through
                        // AnswerCall; on-hold gives hold. An unknown state is logged, and the
                        // action is still added with Perform as constructed.
                        switch (s4bcall.CallState)
                        {
                            case (int)TH_CallState.ctsOnHook:
                                theAction.Perform = (int)TH_ActionAid.aaRing;
                                break;
                            case (int)TH_CallState.ctsConnected:
                                theAction.Perform = (int)TH_ActionAid.aaAnswer;
                                OpenCTIObject_CallService.AnswerCall(newCall);
                                break;
                            case (int)TH_CallState.ctsTerminated:
                                theAction.Perform = (int)TH_ActionAid.aaHangUp;
                                OpenCTIObject_CallService.EndCall(newCall);
                                break;
                            case (int)TH_CallState.ctsOnHold:
                                theAction.Perform = (int)TH_ActionAid.aaHold;
                                break;
                            case (int)TH_CallState.ctsIdle:
                                theAction.Perform = (int)TH_ActionAid.aaRing;
                                break;
                            case (int)TH_CallState.ctsTerminating:
                                theAction.Perform = (int)TH_ActionAid.aaHangUp;
                                break;
                            case (int)TH_CallState.ctsOffering:
                                theAction.Perform = (int)TH_ActionAid.aaRing;
                                break;
                            default:
                                log.Error("Unsupported state " + s4bcall.CallState + " in call " + s4bcall.CallId);
                                break;

                        }
                        newCall.CallerNumber = callerNumber;
                        newCall.DialedNumber = dialedNumber;
                        // IsInternal is always "false" for calls created here.
                        newCall.Params.Add("IsInternal", "false");

                        // MirageCallId is generated only once CallId and both numbers are already
                        // on newCall.
                        if (!newCall.Params.ContainsKey("MirageCallId"))
                        {
                            newCall.Params.Add("MirageCallId", OpenCTIObject_Call.GenerateMirageCallId(newCall, S4BOCTI.WebServiceUser));
                        }

                        theAction.Call = newCall;
                        // Adding the action to the shared list is what makes the call managed for
                        // later polls.
                        actions.Add(theAction);

                        bRet = true;
                    }
                    else
                    {
                        log.Info("Not existing call " + s4bcall.CallId + " in HungUp/Terminated-state is ignored.");
                    }
                }
                //already managed?
                else
                {
                    log.Debug("S4B call " + s4bcall.CallId + " is already managed:");

                    OpenCTIObject_Number callerNumber = new OpenCTIObject_Number();
                    OpenCTIObject_Number dialedNumber = new OpenCTIObject_Number();

                    //store old phone numbers to check for change
                    string oldForeignPhoneNumber;
                    string oldOwnerPhoneNumber;
                    // The old numbers are read before they are replaced below, and they only feed
                    // the change logs. Which side counts as foreign depends on the stored
                    // direction compared with ctdIncoming.
                    if (theAction.Call.CallDirection == (int)TH_CallDirection.ctdIncoming)
                    {
                        oldForeignPhoneNumber = (theAction.Call.CallerNumber != null) ? theAction.Call.CallerNumber.Number : string.Empty;
                        oldOwnerPhoneNumber = (theAction.Call.DialedNumber != null) ? theAction.Call.DialedNumber.Number : string.Empty;
                    }
                    else
                    {
                        oldForeignPhoneNumber = (theAction.Call.DialedNumber != null) ? theAction.Call.DialedNumber.Number : string.Empty;
                        oldOwnerPhoneNumber = (theAction.Call.CallerNumber != null) ? theAction.Call.CallerNumber.Number : string.Empty;
                    }

                    int nCallDirectionNew;
                    // The numbers are rebuilt from scratch on every poll, with the same role rules
                    // as at creation, and they replace the stored ones below.
                    if (s4bcall.CallDirection == (int)TH_CallDirection.ctdIncoming)
                    {
                        nCallDirectionNew = (int)CallDirection.INBOUND;
                        // The roles follow useCallerID as when the call was created.
                        if (!S4BBaseService.useCallerID)
                        {
                            SetNumberAndAlt(callerNumber, s4bcall.CallURI, true, S4BBaseService.cutAtInbound, S4BBaseService.addPrefixInbound, S4BBaseService.addAdditionalParametersIncoming);
                            SetNumberAndAlt(dialedNumber, s4bcall.MyURI);
                        }
                        else
                        {
                            SetNumberAndAlt(dialedNumber, s4bcall.CallURI, true, S4BBaseService.cutAtInbound, S4BBaseService.addPrefixInbound, S4BBaseService.addAdditionalParametersIncoming);
                            SetNumberAndAlt(callerNumber, s4bcall.MyURI);
                        }
                    }
                    else
                    {
                        nCallDirectionNew = (int)CallDirection.OUTBOUND;
                        SetNumberAndAlt(callerNumber, s4bcall.MyURI);
                        SetNumberAndAlt(dialedNumber, s4bcall.CallURI);
                    }

                    // A direction change is only logged; theAction.Call.CallDirection keeps its
                    // stored value.
                    if (theAction.Call.CallDirection != nCallDirectionNew)
                    {
                        if (nCallDirectionNew == (int)CallDirection.OUTBOUND)
                        {
                            log.Debug("Formerly INBOUND Call " + theAction.Call.CallId + " has now been changed to OUTBOUND(" + s4bcall.CallDirection + ")!");
                        }
                        else
                        {
                            log.Debug("Formerly OUTBOUND Call " + theAction.Call.CallId + " has now been changed to INBOUND(" + s4bcall.CallDirection + ")!");
                        }
                    }

                    //conditional tracking of phone numbers
                    if (oldOwnerPhoneNumber != s4bcall.MyURI)
                    {
                        // These compare against the raw URIs, so a number altered by cut, prefix
                        // or parameters is logged as changed on each poll.
                        log.Debug("The owner number has been changed from " + oldOwnerPhoneNumber + " to " + s4bcall.MyURI);
                    }
                    if (oldForeignPhoneNumber != s4bcall.CallURI)
                    {
                        log.Debug("The foreign number has been changed from " + oldForeignPhoneNumber + " to " + s4bcall.CallURI);
                    }

                    log.Debug("Call " + theAction.Call.CallId + " is in managed state " + theAction.Perform + " and gets state " + s4bcall.CallState + " from S4B");

                    // Perform moves to follow the softphone state. Ring states change only hold,
                    // which goes back to RING. Connected turns ring into ANSWER and hold into
                    // RING. Ended turns every known value into HANGUP. On-hold turns every value
                    // except hang-up into HOLD.
                    switch (s4bcall.CallState)
                    {
                        case (int)TH_CallState.ctsIdle:
                        case (int)TH_CallState.ctsOffering:
                        case (int)TH_CallState.ctsOnHook:

                            switch (theAction.Perform)
                            {
                                case (int)TH_ActionAid.aaRing:
                                case (int)TH_ActionAid.aaRingback:
                                    break;
                                case (int)TH_ActionAid.aaAnswer:
                                case (int)TH_ActionAid.aaConnectin:
                                    // Answer, transfer and hang-up states ignore a ring report and
                                    // keep their Perform value; only a warning is logged.
                                    log.Warn("Call " + theAction.Call.CallId + " is in managed state ANSWER but got ring from S4B");
                                    break;
                                case (int)TH_ActionAid.aaTransfer:
                                case (int)TH_ActionAid.aaTransferred:
                                    log.Warn("Call " + theAction.Call.CallId + " is in managed state TRANSFER but got ring from S4B");
                                    break;
                                case (int)TH_ActionAid.aaHold:
                                case (int)TH_ActionAid.aaOnHold:
                                    log.Debug("Call " + theAction.Call.CallId + " is in managed state HOLD but got ring from S4B");
                                    theAction.Perform = (int)ActionType.RING;
                                    break;
                                case (int)TH_ActionAid.aaHangUp:
                                case (int)TH_ActionAid.aaDisconnect:
                                    log.Warn("Call " + theAction.Call.CallId + " is in managed state HANGUP but got ring from S4B");
                                    break;
                                default:
                                    log.Error("Unsupported Action " + theAction.Perform + " in call " + theAction.Call.CallId + " for RING");
                                    break;

                            }
                            break;
                        case (int)TH_CallState.ctsConnected:
                            switch (theAction.Perform)
                            {
                                case (int)TH_ActionAid.aaRing:
                                case (int)TH_ActionAid.aaRingback:
                                    // The first connected report after ringing makes the action
                                    // ANSWER and reports the answer.
                                    theAction.Perform = (int)ActionType.ANSWER;
                                    OpenCTIObject_CallService.AnswerCall(theAction.Call);
                                    break;
                                case (int)TH_ActionAid.aaAnswer:
                                case (int)TH_ActionAid.aaConnectin:
                                    // AnswerCall is called again on each later poll while Perform
                                    // stays at answer.
                                    OpenCTIObject_CallService.AnswerCall(theAction.Call);
                                    break;
                                case (int)TH_ActionAid.aaTransfer:
                                case (int)TH_ActionAid.aaTransferred:
                                    log.Warn("Call " + theAction.Call.CallId + " is in managed state TRANSFER but got active from S4B");
                                    theAction.Perform = (int)ActionType.ANSWER;
                                    break;
                                case (int)TH_ActionAid.aaHold:
                                case (int)TH_ActionAid.aaOnHold:
                                    // A held call that reports connected again is set to RING, not
                                    // ANSWER.
                                    theAction.Perform = (int)ActionType.RING;
                                    break;
                                case (int)TH_ActionAid.aaHangUp:
                                case (int)TH_ActionAid.aaDisconnect:
                                    log.Warn("Call " + theAction.Call.CallId + " is in managed state HANGUP but got active from S4B");
                                    break;
                                default:
                                    log.Error("Unsupported Action " + theAction.Perform + " in call " + theAction.Call.CallId + " for ACTIVE");
                                    break;
                            }
                            break;
                        case (int)TH_CallState.ctsTerminated:
                        case (int)TH_CallState.ctsTerminating:
                            // endedCalls may be null. When it is given, the id goes to addIfNec on
                            // every poll that reports the call ending.
                            if (endedCalls != null)
                            {
                                endedCalls.addIfNec(theAction.Call.CallId);
                            }
                            switch (theAction.Perform)
                            {
                                case (int)TH_ActionAid.aaRing:
                                case (int)TH_ActionAid.aaRingback:
                                    // A call that ended while still ringing gets HANGUP without an
                                    // EndCall.
                                    theAction.Perform = (int)ActionType.HANGUP;
                                    break;
                                case (int)TH_ActionAid.aaAnswer:
                                case (int)TH_ActionAid.aaConnectin:
                                    theAction.Perform = (int)ActionType.HANGUP;
                                    // EndCall runs when leaving answer, and also for an action
                                    // already in hang-up, so it repeats on each poll for as long
                                    // as the softphone still reports the call as ended.
                                    OpenCTIObject_CallService.EndCall(theAction.Call);
                                    break;
                                case (int)TH_ActionAid.aaTransfer:
                                case (int)TH_ActionAid.aaTransferred:
                                    theAction.Perform = (int)ActionType.HANGUP;
                                    break;
                                case (int)TH_ActionAid.aaHold:
                                case (int)TH_ActionAid.aaOnHold:
                                    theAction.Perform = (int)ActionType.HANGUP;
                                    break;
                                case (int)TH_ActionAid.aaHangUp:
                                case (int)TH_ActionAid.aaDisconnect:
                                    theAction.Perform = (int)ActionType.HANGUP;
                                    OpenCTIObject_CallService.EndCall(theAction.Call);
                                    break;
                                default:
                                    log.Error("Unsupported Action " + theAction.Perform + " in call " + theAction.Call.CallId + " for ENDED");
                                    break;
                            }
                            break;
                        case (int)TH_CallState.ctsOnHold:
                            switch (theAction.Perform)
                            {
                                case (int)TH_ActionAid.aaRing:
                                case (int)TH_ActionAid.aaRingback:
                                    theAction.Perform = (int)ActionType.HOLD;
                                    break;
                                case (int)TH_ActionAid.aaAnswer:
                                case (int)TH_ActionAid.aaConnectin:
                                    theAction.Perform = (int)ActionType.HOLD;
                                    break;
                                case (int)TH_ActionAid.aaTransfer:
                                case (int)TH_ActionAid.aaTransferred:
                                    theAction.Perform = (int)ActionType.HOLD;
                                    break;
                                case (int)TH_ActionAid.aaHold:
                                case (int)TH_ActionAid.aaOnHold:
                                    theAction.Perform = (int)ActionType.HOLD;
                                    break;
                                case (int)TH_ActionAid.aaHangUp:
                                case (int)TH_ActionAid.aaDisconnect:
                                    // A hung-up call is not put back on hold; only a warning is
                                    // logged.
                                    log.Warn("Call " + theAction.Call.CallId + " is in managed state HANGUP but got on_hold from S4B");
                                    break;
                                default:
                                    log.Error("Unsupported Action " + theAction.Perform + " in call " + theAction.Call.CallId + " for HOLD");
                                    break;
                            }
                            break;
                        default:
                            log.Error("Unsupported state " + s4bcall.CallState + " in call " + s4bcall.CallId);
                            break;
                    }




                    // The freshly built numbers replace the stored ones whether or not they
                    // changed.
                    theAction.Call.CallerNumber = callerNumber;
                    theAction.Call.DialedNumber = dialedNumber;

                    // IsInternal is forced to "false" on every poll, overwriting any other value.
                    if (theAction.Call.Params.ContainsKey("IsInternal"))
                    {
                        theAction.Call.Params["IsInternal"] = "false";
                    }
                    else
                    {
                        theAction.Call.Params.Add("IsInternal", "false");
                    }
                    // MirageCallId is made once and then kept, so it stays the same across polls
                    // even when the numbers change.
                    if (!theAction.Call.Params.ContainsKey("MirageCallId"))
                    {
                        theAction.Call.Params.Add("MirageCallId", OpenCTIObject_Call.GenerateMirageCallId(theAction.Call, S4BOCTI.WebServiceUser));
                    }
                }

                bRet = true;
            }
            catch (Exception e)
            {
                log.Error("Syncing S4B call failed",e);
                // Any changes already made to the shared action list, ended calls or switched ids
                // before the exception stay in place.
                bRet = false;          
            }
            
            return bRet;
        }
    }
}
