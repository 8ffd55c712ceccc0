/*
 * Represents one call as reported in XML, with its job fields, state and the numbers involved.
 * readFromXMLNode fills every property from the matching child elements of a call node. logCall
 * writes the properties to the debug log, turning known JobMode and JobState codes into labels.
 */
using System;
using System.Xml;
using System.Linq;

using SWBase.NET;
using CDCOCTILib.Domain.Services;

namespace CDCOCTILib.Domain.Entities
{
    /// <summary>
    /// Call as from DALRIVIK (DALRIVIK specific)
    /// </summary>
    public class DALRIVIKCall
    {
        /// <summary>
        /// Empty when the element is missing; it also heads the logCall output.
        /// </summary>
        public string JobKey { get; set; }
        public int hTapiCall { get; set; }
        /// <summary>
        /// 1 and 2 are logged as inbound and outbound; any other value is logged as the bare
        /// number.
        /// </summary>
        public int JobMode { get; set; }
        /// <summary>
        /// 1 to 4 are logged as ring, active, terminated and on hold.
        /// </summary>
        public int JobState { get; set; }
        public int IsBusy { get; set; }
        public string ForeignTel { get; set; }
        public string CallerIDInternational { get; set; }
        public string OwnerTel { get; set; }
        public string TelFromTapi { get; set; }
        public string RedirectingID { get; set; }    // 'ForwardedBy' internal or external 
        public string ConnectedID { get; set; }
        public bool IsInternalCall { get; set; }
        public string ConnectedIDInternational { get; set; }

        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Overwrites every property: a missing element gives an empty string, 0 or false, and
        /// numeric text goes through strToIntDef with 0 as the default. Returns false when an
        /// exception occurs, for example with a null node, and properties set before the failure
        /// keep their new values.
        /// </summary>
        public bool readFromXMLNode(XmlNode call_node)
        {
            bool retval = false;
            try
            {
                // SelectSingleNode with a bare name matches only a direct child element, and takes
                // the first one if there are several.
                XmlNode node = call_node.SelectSingleNode("JobKey");
                if (node != null)
                    JobKey = node.InnerText;
                else
                    JobKey = "";

                node = call_node.SelectSingleNode("hTapiCall");
                if (node != null)
                    hTapiCall = node.InnerText.strToIntDef(0);
                else
                    hTapiCall = 0;

                node = call_node.SelectSingleNode("JobMode");
                if (node != null)
                    JobMode = node.InnerText.strToIntDef(0);
                else
                    JobMode = 0;

                node = call_node.SelectSingleNode("JobState");
                if (node != null)
                    JobState = node.InnerText.strToIntDef(0);
                else
                    JobState = 0;

                node = call_node.SelectSingleNode("IsBusy");
                if (node != null)
                    IsBusy = node.InnerText.strToIntDef(0);
                else
                    IsBusy = 0;

                node = call_node.SelectSingleNode("ForeignTel");
                if (node != null)
                    ForeignTel = node.InnerText;
                else
                    ForeignTel = "";

                node = call_node.SelectSingleNode("CallerIDInternational");
                if (node != null)
                    CallerIDInternational = node.InnerText;
                else
                    CallerIDInternational = "";

                node = call_node.SelectSingleNode("OwnerTel");
                if (node != null)
                    OwnerTel = node.InnerText;
                else
                    OwnerTel = "";

                node = call_node.SelectSingleNode("TelFromTapi");
                if (node != null)
                    TelFromTapi = node.InnerText;
                else
                    TelFromTapi = "";

                node = call_node.SelectSingleNode("RedirectingID");
                if (node != null)
                    RedirectingID = node.InnerText;
                else
                    RedirectingID = "";

                node = call_node.SelectSingleNode("ConnectedID");
                if (node != null)
                    ConnectedID = node.InnerText;
                else
                    ConnectedID = "";

                // The element is named bIsInternalCall, unlike the property, and its text is
                // judged by isStrYes.
                node = call_node.SelectSingleNode("bIsInternalCall");
                if (node != null)
                    IsInternalCall = node.InnerText.isStrYes();
                else
                    IsInternalCall = false;

                node = call_node.SelectSingleNode("ConnectedIDInternational");
                if (node != null)
                    ConnectedIDInternational = node.InnerText;
                else
                    ConnectedIDInternational = "";

                retval = true;
            }
            catch (Exception ex)
            {
                log.Error("Error reading DALRIVIKCall object", ex);
                retval = false;
            }
            return retval;
        }

        /// <summary>
        /// Writes one debug line per property between a header line and a footer line; anzeige is
        /// reused, first for the JobMode label and then for the JobState label.
        /// </summary>
        public void logCall()
        {
            log.Debug("---- Logging call "+JobKey+" from DALRIVIK");
            log.Debug("hTapiCall                "+hTapiCall);
            string anzeige="";
            // Example: JobMode 2 logs "2 - OUTBOUND", while 5 logs "5".
            if (JobMode == 1)
                anzeige = "1 - INBOUND";
            else if (JobMode == 2)
                anzeige = "2 - OUTBOUND";
            else
                anzeige = JobMode.ToString();
            log.Debug("JobMode                  " + anzeige);
            if (JobState == 1)
                anzeige = "1 - ring";
            else if (JobState == 2)
                anzeige = "2 - call active";
            else if (JobState == 3)
                anzeige = "3 - call terminated";
            else if (JobState == 4)
                anzeige = "4 - call on hold";
            else
                anzeige = JobState.ToString();
            log.Debug("JobState                 "+anzeige);
            log.Debug("IsBusy                   " + IsBusy);
            log.Debug("ForeignTel               " + ForeignTel);
            log.Debug("CallerIDInternational    " + CallerIDInternational);
            log.Debug("OwnerTel                 " + OwnerTel);
            log.Debug("TelFromTapi              " + TelFromTapi);
            log.Debug("RedirectingID            " + RedirectingID);
            log.Debug("ConnectedID              " + ConnectedID);
            log.Debug("IsInternalCall           " + IsInternalCall.ToString());
            log.Debug("ConnectedIDInternational " + ConnectedIDInternational);
            log.Debug("----------------------");
        }
    }
}
