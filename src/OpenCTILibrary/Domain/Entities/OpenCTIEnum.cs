namespace OpenCTILibrary.Domain.Entities
{
    /// <summary>
    /// The numbers the OpenCTI web service uses for directions, call states and commands.
    /// </summary>
    public class OpenCTIEnum
    {
        public enum CallDirection
        {
            Inbound = 1,
            Outbound = 2
        }

        /// <summary>
        /// States reported in an action's Perform.
        /// </summary>
        public enum CallState
        {
            INITIATE_SUCCESS = 10,
            ANSWERCALL_SUCCESS = 20,
            ANSWERCALL_FAIL = 21,
            CALLHOLD_SUCCESS = 40,
            HANGUPCALL_SUCCESS = 50,
            HANGUPCALL_FAIL = 51
        }

        /// <summary>
        /// Commands sent by the web service in a command's Perform.
        /// </summary>
        public enum ActionType
        {
            ACTION_DIALCALL = 1,
            ACTION_ANSWERCALL = 2,
            ACTION_HANGUPCALL = 3,
            HANGUPCALL_TERMINATE = 4,
            ACTION_CALLHOLD = 5,
            ACTION_TRANSFER_START = 6,
            ACTION_TRANSFER_COMPLETE = 7,
            ACTION_TRANSFER_BLIND = 8,
            ACTION_PICKUPCALL = 9,
            ACTION_SETUSERSTATUS = 10
        }
    }

    /// <summary>
    /// Direction of a managed call, as OpenCTIEnum.CallDirection.
    /// </summary>
    public enum CallDirection
    {
        INBOUND = 1,
        OUTBOUND = 2
    }

    /// <summary>
    /// States of a managed call's action, as the matching OpenCTIEnum.CallState values.
    /// </summary>
    public enum ActionType
    {
        RING = 10,
        ANSWER = 20,
        HOLD = 40,
        HANGUP = 50
    }
}
