using System;
using System.Collections.Generic;

namespace OpenCTILibrary.Domain.Entities
{
    /// <summary>
    /// One call as the CRM sees it.
    /// </summary>
    public class OpenCTIObject_Call
    {
        public string CallId { get; set; }
        public int CallDirection { get; set; }
        public OpenCTIObject_Number CallerNumber { get; set; }
        public OpenCTIObject_Number DialedNumber { get; set; }
        public string DialedSFNumber { get; set; }
        public string WhoId { get; set; }
        public string WhoName { get; set; }
        public string WhoType { get; set; }
        public string WhatId { get; set; }
        public string WhatName { get; set; }
        public string WhatType { get; set; }
        public Dictionary<string, string> Params { get; set; } = new Dictionary<string, string>();
        public bool Historicised { get; set; }

        /// <summary>
        /// When the call was answered, set once by OpenCTIObject_CallService.AnswerCall.
        /// </summary>
        public DateTime? AnswerTime { get; set; }

        /// <summary>
        /// When the call ended, set once by OpenCTIObject_CallService.EndCall.
        /// </summary>
        public DateTime? EndTime { get; set; }

        public string SmallInfo()
        {
            return "Call " + CallId + " (direction " + CallDirection + ") from " + (CallerNumber?.Number ?? "") + " to " + (DialedNumber?.Number ?? "");
        }

        /// <summary>
        /// Builds an id for the call from the user, the call's numbers (either may be missing) and
        /// the current time.
        /// </summary>
        public static string GenerateMirageCallId(OpenCTIObject_Call call, string user)
        {
            return user + "_" + (call.CallerNumber?.Number ?? "") + "_" + (call.DialedNumber?.Number ?? "") + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
        }
    }
}
