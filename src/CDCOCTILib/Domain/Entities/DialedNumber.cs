/*
 * Entry kept by DialedNumbers: the number and the local time it was recorded, used to expire it.
 */
using System;

namespace CDCOCTILib.Domain.Entities
{
    public class DialedNumber
    {
        public string theDialedNumber { get; set; }
        public DateTime dialedAt { get; set; }

        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
