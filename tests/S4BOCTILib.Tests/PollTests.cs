/*
 * Feeds call lines into S4BBaseService.PollS4BConversations and checks the call actions it keeps,
 * the ended-call list and the switched-id map. Each Poll writes the lines and polls once, so it is
 * one step of the call state machine. The service shares its EndedCalls and SwitchedCallIds
 * instances with the test, which reads and edits them directly.
 */
using System;
using CDCOCTILib.Domain.Aggregates;
using OpenCTILibrary.Domain.Entities;
using S4BOCTILib.Domain.Aggregates;
using S4BOCTILib.Domain.Entities;
using S4BOCTILib.Domain.Services;
using Xunit;

namespace S4BOCTILib.Tests
{
    /// <summary>
    /// The S4B client's calls turned into managed call actions.
    /// </summary>
    public class PollTests : S4BTestBase
    {
        /// <summary>
        /// These are fields so that the test can inspect and change the very lists the service
        /// uses.
        /// </summary>
        private readonly EndedCalls endedCalls = new EndedCalls();
        private readonly SwitchedCallIds switchedCallIds = new SwitchedCallIds();
        private readonly S4BBaseService service;

        public PollTests()
        {
            service = new S4BBaseService("", endedCalls, new DialedNumbers(), switchedCallIds);
            // With local country 49, the caller numbers below split as numbers of that country.
            S4BPhoneNumber.setLocalData("49");
        }

        private void Poll(params string[] lines)
        {
            WriteCalls(lines);
            Assert.True(service.PollS4BConversations());
        }

        [Fact]
        public void IncomingCallIsRungAnsweredHeldAndHungUp()
        {
            // Read as id 5, incoming, offering, remote number, own address. A call first seen
            // offering becomes a RING action.
            Poll("5|ctdIncoming|ctsOffering|+4930123456|sip:me@example.local");
            OpenCTIObject_Action action = Action("5");
            Assert.Equal((int)ActionType.RING, action.Perform);
            Assert.Equal((int)CallDirection.INBOUND, action.Call.CallDirection);
            Assert.Equal("+4930123456", action.Call.CallerNumber.Number);
            Assert.Equal("49", action.Call.CallerNumber.CountryCode);
            Assert.Equal("30123456", action.Call.CallerNumber.LocalNumber);
            // For an incoming call, the remote number is the caller and the own address is the
            // dialed number.
            Assert.Equal("sip:me@example.local", action.Call.DialedNumber.Number);

            Poll("5|ctdIncoming|ctsConnected|+4930123456|sip:me@example.local");
            Assert.Equal((int)ActionType.ANSWER, action.Perform);
            // Connected turns the same action object into ANSWER and stamps the answer time.
            Assert.NotNull(action.Call.AnswerTime);

            Poll("5|ctdIncoming|ctsOnHold|+4930123456|sip:me@example.local");
            Assert.Equal((int)ActionType.HOLD, action.Perform);

            Poll("5|ctdIncoming|ctsTerminated|+4930123456|sip:me@example.local");
            Assert.Equal((int)ActionType.HANGUP, action.Perform);
            // Hang-up puts call 5 on the ended list, while its action stays, still the only one,
            // until it times out.
            Assert.Equal("5", Assert.Single(endedCalls).callId);
            Assert.Single(S4BOCTI.OpenCTIObject.Actions);
        }

        [Fact]
        public void StateTableForNewAndManagedCalls()
        {
            // first seen connected: answered at once; first seen ended: not managed
            Poll("1|ctdIncoming|ctsConnected|+4930111|sip:me", "2|ctdOutgoing|ctsTerminated|+4930222|sip:me");
            Assert.Equal((int)TH_ActionAidAnswer, Action("1").Perform);
            Assert.NotNull(Action("1").Call.AnswerTime);
            Assert.Null(Action("2"));

            // leaving hold while connected goes back to ring first, then to answer
            Poll("1|ctdIncoming|ctsOnHold|+4930111|sip:me");
            Poll("1|ctdIncoming|ctsConnected|+4930111|sip:me");
            Assert.Equal((int)ActionType.RING, Action("1").Perform);
            // The second identical poll is what moves the call on, so the result depends on the
            // previous Perform and not on the line alone.
            Poll("1|ctdIncoming|ctsConnected|+4930111|sip:me");
            Assert.Equal((int)ActionType.ANSWER, Action("1").Perform);

            // a ringing call that ends is hung up without an end time
            Poll("3|ctdOutgoing|ctsOnHook|+4930333|sip:me");
            Poll("3|ctdOutgoing|ctsTerminating|+4930333|sip:me");
            Assert.Equal((int)ActionType.HANGUP, Action("3").Perform);
            Assert.Null(Action("3").Call.EndTime);
            // a hung-up call that rings again stays hung up
            Poll("3|ctdOutgoing|ctsOffering|+4930333|sip:me");
            Assert.Equal((int)ActionType.HANGUP, Action("3").Perform);
        }

        /// <summary>
        /// The answer value of the switch library's TH_ActionAid as an int, for comparison with
        /// Perform.
        /// </summary>
        private const int TH_ActionAidAnswer = (int)OpenCTIS4BLibrary.TH_ActionAid.aaAnswer;

        [Fact]
        public void SwitchedOutgoingCallIsMatchedByNumberAndCommandsReachClientId()
        {
            // Dial with a spaced number. The action is created under id 1 before the client shows
            // any call.
            Assert.True(service.processCommand(new OpenCTICommand { CommandId = "c1", Perform = (int)OpenCTIEnum.ActionType.ACTION_DIALCALL, Number = "+49 30 4455" }));
            // the client has given the call another id; an ended call to the same number is no match
            Poll("8|ctdOutgoing|ctsConnected|tel:+49304455|sip:me", "3|ctdOutgoing|ctsTerminated|tel:+49304455|sip:me");
            Assert.Single(S4BOCTI.OpenCTIObject.Actions);
            // The map goes from the managed id 1 to the client's id 8.
            Assert.Equal("8", switchedCallIds.getS4BCallIdFor("1"));
            Assert.Equal((int)ActionType.ANSWER, Action("1").Perform);

            Assert.True(service.processCommand(new OpenCTICommand { CommandId = "c2", Perform = (int)OpenCTIEnum.ActionType.ACTION_HANGUPCALL, CallId = "1" }));
            // The hang-up for id 1 reaches client call 8 through the map, and that line is set to
            // ctsTerminated.
            Assert.Equal("8|ctdOutgoing|ctsTerminated|tel:+49304455|sip:me", CallLines()[0]);

            // addresses without digits are no match for each other
            Poll("10|ctdOutgoing|ctsOnHook|sip:carol@example.local|sip:me", "11|ctdOutgoing|ctsOnHook|sip:bob@example.local|sip:me");
            // carol and bob have no digits, so call 11 is not matched to call 10 and keeps its own
            // dialed address.
            Assert.Equal("sip:bob@example.local", Action("11").Call.DialedNumber.Number);
        }

        [Fact]
        public void EndedCallsLeaveTheListAfterSixtySeconds()
        {
            service.processCommand(new OpenCTICommand { CommandId = "c1", Perform = (int)OpenCTIEnum.ActionType.ACTION_DIALCALL, Number = "0304455" });
            Poll("8|ctdOutgoing|ctsConnected|0304455|sip:me", "9|ctdIncoming|ctsOffering|+4930999|sip:me");
            Poll("8|ctdOutgoing|ctsTerminated|0304455|sip:me", "9|ctdIncoming|ctsTerminated|+4930999|sip:me");
            // The dialed call is listed under its managed id 1, not the client's 8, ahead of call
            // 9 in the order they ended.
            Assert.Equal(new[] { "1", "9" }, endedCalls.ConvertAll(e => e.callId));

            endedCalls[0].callEnded = DateTime.Now.AddSeconds(-61);
            endedCalls[1].callEnded = DateTime.Now.AddSeconds(-50);
            // Backdated to 61 s and 50 s: only the entry past 60 s leaves, its action is dropped
            // with it, and removeOuttimed returns true here.
            Assert.True(endedCalls.removeOuttimed());
            Assert.Null(Action("1"));
            Assert.NotNull(Action("9"));
            Assert.Equal("9", Assert.Single(endedCalls).callId);
        }

        [Fact]
        public void InboundNumbersAreCutPrefixedAndExtended()
        {
            // These settings are static, so every later test in the process sees them unless they
            // are reset.
            S4BBaseService.cutAtInbound = "00";
            S4BBaseService.addPrefixInbound = "+";
            S4BBaseService.addAdditionalParametersIncoming = "ext=1";
            // For incoming 0049301234, the leading 00 is cut and + is added, giving +49301234.
            // Outgoing call 6 keeps its number as it is.
            Poll("4|ctdIncoming|ctsOffering|0049301234|sip:me", "6|ctdOutgoing|ctsOnHook|0049305678|sip:me");
            Assert.Equal("+49301234", Action("4").Call.CallerNumber.Number);
            Assert.Equal("301234", Action("4").Call.CallerNumber.LocalNumber);
            Assert.Equal("0049305678", Action("6").Call.DialedNumber.Number);

            // Called directly, SetNumberAndAlt appends the extra parameters after a semicolon:
            // tel:+4930 becomes tel:+4930;ext=1.
            new S4BPollService().SetNumberAndAlt(Action("4").Call.CallerNumber, "tel:+4930", true, "", "", "ext=1");
            Assert.Equal("tel:+4930;ext=1", Action("4").Call.CallerNumber.Number);

            // with useCallerID the remote party is stored as the dialed number
            S4BBaseService.useCallerID = true;
            Poll("7|ctdIncoming|ctsOffering|0049309999|sip:me");
            // The cut and prefix still apply after the sides swap, and the swap holds when the
            // call connects.
            Assert.Equal("+49309999", Action("7").Call.DialedNumber.Number);
            Assert.Equal("sip:me", Action("7").Call.CallerNumber.Number);
            Poll("7|ctdIncoming|ctsConnected|0049309999|sip:me");
            Assert.Equal("+49309999", Action("7").Call.DialedNumber.Number);
        }
    }
}
