/*
 * Drives S4BBaseService.processCommand with CRM commands, then checks the client's call lines and
 * the managed call actions. Process wraps each command with a fresh Guid command id and a fixed
 * object name and type. The base class's CallLines and Action helpers read back the results. Call
 * lines read as id|direction|state|number|address, and each test checks both the line and the
 * Perform code kept for the call id.
 */
using System;
using CDCOCTILib.Domain.Aggregates;
using OpenCTILibrary.Domain.Entities;
using S4BOCTILib.Domain.Aggregates;
using S4BOCTILib.Domain.Services;
using Xunit;

namespace S4BOCTILib.Tests
{
    /// <summary>
    /// The CRM's commands carried out on the S4B client.
    /// </summary>
    public class CommandTests : S4BTestBase
    {
        /// <summary>
        /// The service gets an empty first argument and fresh collections. xUnit builds a new class
        /// instance per test, so no test sees another's dialed numbers or switched ids through
        /// these.
        /// </summary>
        private readonly S4BBaseService service = new S4BBaseService("", new EndedCalls(), new DialedNumbers(), new SwitchedCallIds());

        /// <summary>
        /// The defaults are empty strings rather than null, so a command that needs no call id or
        /// number still carries non-null fields.
        /// </summary>
        private bool Process(OpenCTIEnum.ActionType perform, string callId = "", string number = "", string objectId = "")
        {
            return service.processCommand(new OpenCTICommand { CommandId = Guid.NewGuid().ToString(), Perform = (int)perform, CallId = callId, Number = number, ObjectId = objectId, ObjectName = "Name", ObjectType = "Type" });
        }

        [Fact]
        public void DialStartsCallOnClientAndManagesIt()
        {
            // The expected line shows a single outgoing on-hook call with id 1, the dialed number
            // and an empty address. The action for "1" is an outbound INITIATE_SUCCESS.
            Assert.True(Process(OpenCTIEnum.ActionType.ACTION_DIALCALL, number: "+49301234567", objectId: "003A1"));

            Assert.Equal(new[] { "1|ctdOutgoing|ctsOnHook|+49301234567|" }, CallLines());
            OpenCTIObject_Action action = Action("1");
            Assert.Equal((int)OpenCTIEnum.CallState.INITIATE_SUCCESS, action.Perform);
            Assert.Equal((int)OpenCTIEnum.CallDirection.Outbound, action.Call.CallDirection);
            Assert.Equal("003A1", action.Call.WhoId);
            // In the next test the object id a0X1 lands in WhatId, while 003A1 here lands in
            // WhoId. The two ids are routed to different fields.
            Assert.Null(action.Call.WhatId);
            Assert.True(action.Call.Params.ContainsKey("MirageCallId"));
        }

        [Fact]
        public void DialGuardsAgainstRepeatsAndLiveCalls()
        {
            Assert.True(Process(OpenCTIEnum.ActionType.ACTION_DIALCALL, number: "0301111", objectId: "a0X1"));
            Assert.Equal("a0X1", Action("1").Call.WhatId);

            // the same number again within 10 s is ignored
            Assert.True(Process(OpenCTIEnum.ActionType.ACTION_DIALCALL, number: "0301111"));
            // There is still one line: the repeated dial returned true but started no call.
            Assert.Single(CallLines());

            // another service (no recent dial): the live managed call still blocks the number,
            // a hung-up one does not
            S4BBaseService other = new S4BBaseService("", new EndedCalls(), new DialedNumbers(), new SwitchedCallIds());
            // A new service has its own empty DialedNumbers, so the repeat guard cannot apply. The
            // result is not asserted; only the unchanged line count matters.
            other.processCommand(new OpenCTICommand { CommandId = "x", Perform = (int)OpenCTIEnum.ActionType.ACTION_DIALCALL, Number = "0301111" });
            Assert.Single(CallLines());
            // Setting the Perform code by hand is enough to release the number: the next fresh
            // service's dial then adds a second line.
            Action("1").Perform = (int)OpenCTIEnum.CallState.HANGUPCALL_SUCCESS;
            other = new S4BBaseService("", new EndedCalls(), new DialedNumbers(), new SwitchedCallIds());
            other.processCommand(new OpenCTICommand { CommandId = "y", Perform = (int)OpenCTIEnum.ActionType.ACTION_DIALCALL, Number = "0301111" });
            Assert.Equal(2, CallLines().Length);
        }

        [Fact]
        public void HoldThenAnswerUnholdsTheCall()
        {
            // The call is connected on the client. Answering it first brings it under management,
            // so the hold below finds an action for it.
            WriteCalls("7|ctdIncoming|ctsConnected|+4930999|sip:me");
            Assert.True(Process(OpenCTIEnum.ActionType.ACTION_ANSWERCALL, callId: "7"));

            Assert.True(Process(OpenCTIEnum.ActionType.ACTION_CALLHOLD, callId: "7"));
            Assert.Equal("7|ctdIncoming|ctsOnHold|+4930999|sip:me", CallLines()[0]);
            Assert.Equal((int)OpenCTIEnum.CallState.CALLHOLD_SUCCESS, Action("7").Perform);

            // Answering a held call resumes it: the line goes back to ctsConnected, so no separate
            // unhold command is needed.
            Assert.True(Process(OpenCTIEnum.ActionType.ACTION_ANSWERCALL, callId: "7"));
            Assert.Equal("7|ctdIncoming|ctsConnected|+4930999|sip:me", CallLines()[0]);
            Assert.Equal((int)OpenCTIEnum.CallState.ANSWERCALL_SUCCESS, Action("7").Perform);
        }

        [Fact]
        public void HangupEndsAndTerminateRemovesTheCall()
        {
            WriteCalls("3|ctdIncoming|ctsConnected|+4930999|sip:me");
            // This answer only takes call 3 under management, so its result is not checked.
            Process(OpenCTIEnum.ActionType.ACTION_ANSWERCALL, callId: "3");

            Assert.True(Process(OpenCTIEnum.ActionType.ACTION_HANGUPCALL, callId: "3"));
            Assert.StartsWith("3|ctdIncoming|ctsTerminated|", CallLines()[0]);
            Assert.Equal((int)OpenCTIEnum.CallState.HANGUPCALL_SUCCESS, Action("3").Perform);
            Assert.NotNull(Action("3").Call.EndTime);

            // Terminate removes the action entirely. A second terminate finds nothing and returns
            // false.
            Assert.True(Process(OpenCTIEnum.ActionType.HANGUPCALL_TERMINATE, callId: "3"));
            Assert.Null(Action("3"));
            Assert.False(Process(OpenCTIEnum.ActionType.HANGUPCALL_TERMINATE, callId: "3"));
        }

        [Fact]
        public void CommandsAreObsoleteByTheServersClock()
        {
            // The command is 40 s old by the local clock and obsolete with no offset, while with a
            // 20 s offset it counts as 20 s old and is not obsolete. So the limit lies above 20 s
            // and at or below 40 s.
            OpenCTICommand command = new OpenCTICommand { Created = DateTime.Now.AddSeconds(-40) };
            Assert.True(command.isObsolete(TimeSpan.Zero, out string reason));
            Assert.NotEqual("", reason);
            // the server's clock is 20 s behind the local one: the command is 20 s old
            Assert.False(command.isObsolete(TimeSpan.FromSeconds(20), out reason));
        }

        [Fact]
        public void HoldOfUnmanagedCallAndUnsupportedCommandsAnswerFalse()
        {
            // Call 99 was never dialed or answered, so there is no action to hold.
            Assert.False(Process(OpenCTIEnum.ActionType.ACTION_CALLHOLD, callId: "99"));
            // a call the client does not have is neither answered nor held
            Assert.False(Process(OpenCTIEnum.ActionType.ACTION_ANSWERCALL, callId: "98"));
            Assert.Null(Action("98"));
            WriteCalls("7|ctdIncoming|ctsConnected|+4930999|sip:me");
            Process(OpenCTIEnum.ActionType.ACTION_ANSWERCALL, callId: "7");
            // With no lines the client reports no calls. Call 7 is then managed but absent from
            // the client, so hold fails and the action keeps its earlier ANSWERCALL_SUCCESS.
            WriteCalls();
            Assert.False(Process(OpenCTIEnum.ActionType.ACTION_CALLHOLD, callId: "7"));
            Assert.Equal((int)OpenCTIEnum.CallState.ANSWERCALL_SUCCESS, Action("7").Perform);
            // All three transfer forms are expected to return false.
            Assert.False(Process(OpenCTIEnum.ActionType.ACTION_TRANSFER_START, callId: "1", number: "200"));
            Assert.False(Process(OpenCTIEnum.ActionType.ACTION_TRANSFER_COMPLETE, callId: "1"));
            Assert.False(Process(OpenCTIEnum.ActionType.ACTION_TRANSFER_BLIND, callId: "1", number: "200"));
            // A Perform value outside the enum must return false rather than throw.
            Assert.False(Process((OpenCTIEnum.ActionType)4711));
            // Pickup and set-status return true even though the client has no call at this point.
            Assert.True(Process(OpenCTIEnum.ActionType.ACTION_PICKUPCALL, callId: "1"));
            Assert.True(Process(OpenCTIEnum.ActionType.ACTION_SETUSERSTATUS, number: "3500"));
        }
    }
}
