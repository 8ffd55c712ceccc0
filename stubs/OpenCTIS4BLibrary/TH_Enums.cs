// Stand-in for the bridge to the Skype for Business client: see ConvManager.cs.
namespace OpenCTIS4BLibrary
{
    public enum TH_CallDirection
    {
        ctdIncoming = 1,
        ctdOutgoing = 2
    }

    public enum TH_CallState
    {
        ctsIdle = 0,
        ctsOffering = 5,
        ctsOnHook = 10,
        ctsConnected = 20,
        ctsOnHold = 30,
        ctsTerminated = 40,
        ctsTerminating = 50
    }

    public enum TH_ActionAid
    {
        aaRing = 10,
        aaRingback = 11,
        aaAnswer = 20,
        aaConnectin = 21,
        aaTransfer = 30,
        aaTransferred = 31,
        aaHold = 40,
        aaOnHold = 41,
        aaHangUp = 50,
        aaDisconnect = 51
    }

    /// <summary>
    /// One call of the client: direction and state hold TH_CallDirection and TH_CallState values.
    /// </summary>
    public class CallInfo
    {
        public string CallId { get; set; }
        public int CallDirection { get; set; }
        public int CallState { get; set; }
        public string CallURI { get; set; }
        public string MyURI { get; set; }
    }
}
