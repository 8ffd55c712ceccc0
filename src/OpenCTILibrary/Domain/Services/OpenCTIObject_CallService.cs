using System;
using OpenCTILibrary.Domain.Entities;

namespace OpenCTILibrary.Domain.Services
{
    /// <summary>
    /// Marks the milestones of a call for the CRM.
    /// </summary>
    public class OpenCTIObject_CallService
    {
        /// <summary>
        /// Marks the call answered; its answer time is set only once.
        /// </summary>
        public static void AnswerCall(OpenCTIObject_Call call)
        {
            if (!call.AnswerTime.HasValue) call.AnswerTime = DateTime.Now;
        }

        /// <summary>
        /// Marks the call ended; its end time is set only once.
        /// </summary>
        public static void EndCall(OpenCTIObject_Call call)
        {
            if (!call.EndTime.HasValue) call.EndTime = DateTime.Now;
        }
    }
}
