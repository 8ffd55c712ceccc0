using System;
using OpenCTILibrary.Domain.Entities;

namespace OpenCTILibrary.Impl
{
    public static class OpenCTIBasics
    {
        /// <summary>
        /// The name of a command's Perform value, or the number for an unknown one.
        /// </summary>
        public static string GetCommandAsText(int perform)
        {
            if (perform == OpenCTICommand.CMD_REFRESH_SETTINGS) return "REFRESH_SETTINGS";
            if (Enum.IsDefined(typeof(OpenCTIEnum.ActionType), perform)) return ((OpenCTIEnum.ActionType)perform).ToString();
            return perform.ToString();
        }
    }
}
