/*
 * A list of call actions that can write itself to the debug log. Each action gets one line with
 * its zero-based position, its Perform code and the call's short info, or "no call" when the
 * action has none.
 */
using System.Collections.Generic;
using System.Reflection;
using OpenCTILibrary.Domain.Entities;

namespace OpenCTILibrary.Domain.Aggregates
{
    public class OpenCTIObject_Actions : List<OpenCTIObject_Action>
    {
        private static log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void logMe()
        {
            int i = 0;
            foreach (OpenCTIObject_Action action in this)
            {
                log.Debug("Action " + i + ": Perform " + action.Perform + ", " + (action.Call == null ? "no call" : action.Call.SmallInfo()));
                i++;
            }
        }
    }
}
