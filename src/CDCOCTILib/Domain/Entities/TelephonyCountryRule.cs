/*
 * Holds one country's dialing rules as plain properties over private fields, and LogMe writes them
 * to the debug log. TelephonyCountryRules fills CountryCode, Name and the three rule strings from
 * the registry.
 */
namespace CDCOCTILib.Domain.Entities
{
    public class TelephonyCountryRule
    {
        /// <summary>
        /// LoadGlobalTelephonyRules does not set this, so loaded rules keep 0 here.
        /// </summary>
        private int _NameResourceId;
        /// <summary>
        /// The string fields start empty, so an unset property reads as "" rather than null.
        /// </summary>
        private string _CountryCode = "";
        private string _InternationalRule = "";
        private string _LongDistanceRule = "";
        private string _Name = "";
        private string _SameAreaRule = "";

        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string CountryCode
        {
            get { return _CountryCode; }
            set { _CountryCode = value; }
        }

        /// <summary>
        /// After loading, holds only the first run of digits of the registry value.
        /// </summary>
        public string InternationalRule
        {
            get { return _InternationalRule; }
            set { _InternationalRule = value; }
        }

        public string LongDistanceRule
        {
            get { return _LongDistanceRule; }
            set { _LongDistanceRule = value; }
        }

        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        public int NameResourceId
        {
            get { return _NameResourceId; }
            set { _NameResourceId = value; }
        }

        public string SameAreaRule
        {
            get { return _SameAreaRule; }
            set { _SameAreaRule = value; }
        }

        public void LogMe()
        {
            log.Debug("CountryCode       " + CountryCode);
            log.Debug("Name              " + Name);
            log.Debug("InternationalRule " + InternationalRule);
            log.Debug("LongDistanceRule  " + LongDistanceRule);
            log.Debug("SameAreaRule      " + SameAreaRule);
            log.Debug("NameResourceId    " + NameResourceId);
        }
    }
}
