using CDCOCTILib.Domain.Entities;
using log4net;
using S4BOCTILib.Domain.Services;
using System.Reflection;

namespace S4BOCTILib.Domain.Entities
{
    /// <summary>
    /// The object to store an phone number from s4b (infostore)
    /// </summary>
    public class S4BPhoneNumber
    {
        public const int NUMBER_FORMAT_TYPE_UNDEFINED = 0;

        // E.164 International format
        public const int NUMBER_FORMAT_TYPE_INTERNATIONAL = 1;

        // Long-Distance format - depends on pattern rules
        public const int NUMBER_FORMAT_TYPE_LONGDISTANCE = 2;

        // Same Area format
        public const int NUMBER_FORMAT_TYPE_SAMEAREA = 3;

        // Internal format - is used for internal numbers. They will be used as-is.
        public const int NUMBER_FORMAT_TYPE_INTERNAL = 4;

        //Local configuration settings of the machine running this code. These are staic, because they dont change during run time.
        public static string LocalInterRule = ""; //will be set later
        public static string LocalLongDistRule = "";
        public static string LocalCountryCode = "";
        public static string LocalAreaCode = "";
        public static string LocalSameAreaRule = "";

        /// <summary>
        /// The phone number as it was passed in
        /// </summary>	
        public string theNumber { get; set; }

        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string InternationalRule { get; set; }

        // The long-distance code that is dialed before the area code and phone number, or else an empty String.
        public string LongDistanceRule { get; set; }

        // This attribute contains the country code for the telephone number, or the local country code if the number is not international.
        public string CountryCode { get; set; }

        // This attribute contains the string of digits that make up the area code. 
        public string AreaCode { get; set; }

        //This attribute contains the remaining local phone number.
        public string LocalNumber { get; set; }

        //Indicates an internal number
        public string InternalNumber { get; set; }

        /// <summary>
        /// The type is decided by the first prefix that matches: "+", then the international rule,
        /// then the long-distance rule, then the same-area rule, otherwise internal. The
        /// international rule is checked before the long-distance rule, so with "00" and "0" a "00"
        /// number counts as international.
        /// </summary>
        public S4BPhoneNumber(string sPhoneNumber)
        {
            //local data offline of the OpenCTI-machine stored in static variables:
            string strPhoneNumber = sPhoneNumber;
            this.theNumber = sPhoneNumber;

            //determine phone number type (international, long distance, same area or internal)
            int numberType = NUMBER_FORMAT_TYPE_UNDEFINED;
            string plusPrefix = "+";

            string intercode = LocalInterRule;   //eg: 011 (us) or 00 (de/cer)
            string longdistancecode = LocalLongDistRule;     //eg: 1 (us) or 0 (de)
            string sameareacode = LocalSameAreaRule;

            //Now evaluate the type of call, we may have an intercode at the beginning, Open CTI doesnt carry it by default, or not, then its another call type.
            if (strPhoneNumber.StartsWith(plusPrefix) && !string.IsNullOrEmpty(plusPrefix))
            {
                numberType = NUMBER_FORMAT_TYPE_INTERNATIONAL;
            }
            else if (strPhoneNumber.StartsWith(intercode) && !string.IsNullOrEmpty(intercode))
            {
                numberType = NUMBER_FORMAT_TYPE_INTERNATIONAL;
            }
            else if (strPhoneNumber.StartsWith(longdistancecode) && !string.IsNullOrEmpty(longdistancecode))
            {
                numberType = NUMBER_FORMAT_TYPE_LONGDISTANCE;
            }
            else if (!string.IsNullOrEmpty(sameareacode) && strPhoneNumber.StartsWith(sameareacode))
            {
                numberType = NUMBER_FORMAT_TYPE_SAMEAREA;
            }
            else
            {
                numberType = NUMBER_FORMAT_TYPE_INTERNAL;
            }

            if (numberType == NUMBER_FORMAT_TYPE_INTERNATIONAL)
            {
                // remove leading '+' or intercode
                if (strPhoneNumber.StartsWith(plusPrefix) && !string.IsNullOrEmpty(plusPrefix))
                {
                    strPhoneNumber = strPhoneNumber.Substring(plusPrefix.Length, strPhoneNumber.Length - plusPrefix.Length);
                }
                else if (strPhoneNumber.StartsWith(intercode) && !string.IsNullOrEmpty(intercode))
                {
                    strPhoneNumber = strPhoneNumber.Substring(intercode.Length, strPhoneNumber.Length - intercode.Length);
                }
            }

            //Now set InternationRule of the  number.
            this.InternationalRule = intercode;

            //Does the number or the local setting have a country code?
            string countrycode = "";
            if (numberType == NUMBER_FORMAT_TYPE_INTERNATIONAL)
            {
                // Tries prefixes of length 1 to 4 and keeps the first valid one, so the shortest
                // valid code wins. If none of them is valid, the country code stays empty.
                // Example: "4930123" gives "49" if "4" is not valid.
                for (int i = 1; i <= 4; i++)
                {
                    if (strPhoneNumber.Length >= i)
                    {
                        countrycode = strPhoneNumber.Substring(0, i);
                        if (S4BBaseService.IsCountryCodeValid(countrycode))
                            break;
                    }
                    countrycode = "";
                }
            }
            else
            {
                // For numbers that are not international, the local country code is assumed, even
                // for internal numbers.
                countrycode = S4BPhoneNumber.LocalCountryCode;
            }

            //set CountryCode
            this.CountryCode = countrycode;

            //Apply rules for country code
            TelephonyCountryRule ctryrule = S4BBaseService.GetTelephonyCountryRule(countrycode);
            if (ctryrule != null)
            {
                //Remove the CountryCode if necessary
                if (numberType == NUMBER_FORMAT_TYPE_INTERNATIONAL)
                {
                    // Uses the rule's CountryCode length, which equals the code found above
                    // whenever the rule lookup returns a rule for it.
                    strPhoneNumber = strPhoneNumber.Substring(ctryrule.CountryCode.Length, strPhoneNumber.Length - ctryrule.CountryCode.Length);
                }

                //Remove Long distance rule if necessary
                longdistancecode = ctryrule.LongDistanceRule;
                // A long-distance digit after the country code is also removed. Example:
                // "+49030123" with rule "0" gives "30123".
                if (numberType == NUMBER_FORMAT_TYPE_INTERNATIONAL)
                {
                    //remove longdistance code if its there
                    if (strPhoneNumber.StartsWith(longdistancecode) && !string.IsNullOrEmpty(longdistancecode))
                    {
                        strPhoneNumber = strPhoneNumber.Substring(longdistancecode.Length, strPhoneNumber.Length - longdistancecode.Length);
                    }
                }
                else if (numberType == NUMBER_FORMAT_TYPE_LONGDISTANCE)
                {
                    //remove Longdistancecode
                    strPhoneNumber = strPhoneNumber.Substring(longdistancecode.Length, strPhoneNumber.Length - longdistancecode.Length);

                }
                // LongDistanceRule is only set when a country rule was found, and it then holds
                // the rule's value even for numbers that are not long-distance.
                this.LongDistanceRule = longdistancecode;

                //SameAreacode
                sameareacode = ctryrule.SameAreaRule;
                if (numberType == NUMBER_FORMAT_TYPE_SAMEAREA)
                {
                    //remove SameAreacode
                    if (!string.IsNullOrEmpty(sameareacode))
                    {
                        strPhoneNumber = strPhoneNumber.Substring(sameareacode.Length, strPhoneNumber.Length - sameareacode.Length);
                    }
                }
            }
            else
            {
                // Without a rule the number keeps whatever prefix stripping was done above, and
                // LongDistanceRule stays null.
                log.Error("Can not find a rule for country code " + countrycode);
            }


            string areacode = "";
            // No area code is ever split off, so the area part stays inside LocalNumber.
            this.AreaCode = areacode;

            this.LocalNumber = strPhoneNumber;

            log.Debug("Phone number parsed: " + sPhoneNumber);
            log.Debug("  LocalAreaCode: " + S4BPhoneNumber.LocalAreaCode);
            log.Debug("  LocalCountryCode: " + S4BPhoneNumber.LocalCountryCode);
            log.Debug("  LocalInternationalRule: " + S4BPhoneNumber.LocalInterRule);
            log.Debug("  LocalLongDistanceRule: " + S4BPhoneNumber.LocalLongDistRule);
            log.Debug("  LocalSameAreaRule: " + S4BPhoneNumber.LocalSameAreaRule);
            log.Debug("  AreaCode: " + this.AreaCode);
            log.Debug("  CountryCode: " + this.CountryCode);
            log.Debug("  InternationalRule: " + this.InternationalRule);
            log.Debug("  LocalNumber: " + this.LocalNumber);
            log.Debug("  LongDistanceRule: " + this.LongDistanceRule);
        }

        public string getFormat1()
        {
            string theFormat = LocalInterRule + CountryCode + AreaCode + LocalNumber;
            return theFormat;
        }

        public string getFormat2()
        {
            // The string starts with a backslash followed by "+", not with a plain "+".
            string theFormat = "\\+" + CountryCode + AreaCode + LocalNumber;
            return theFormat;
        }

        /// <summary>
        /// For the local country this gives the long-distance prefix followed by the number.
        /// Otherwise it gives the international rule plus the country code. Example with local
        /// "49", rule "0" and number "30123": "030123".
        /// </summary>
        public string getFormat3()
        {
            string theFormat = "";
            if (CountryCode != LocalCountryCode)
            {
                theFormat += LocalInterRule;
                theFormat += CountryCode;
            }
            else
            {
                theFormat += LocalLongDistRule;
            }
            theFormat += AreaCode;
            theFormat += LocalNumber;
            return theFormat;
        }

        public string getFormat4()
        {
            string theFormat = LocalInterRule;
            theFormat += CountryCode;
            if (!string.IsNullOrEmpty(LongDistanceRule))
            {
                theFormat += LongDistanceRule;
            }
            theFormat += AreaCode;
            theFormat += LocalNumber;
            return theFormat;
        }

        public string getFormat5()
        {
            string theFormat = LocalInterRule;
            theFormat += CountryCode;
            if (!string.IsNullOrEmpty(LongDistanceRule))
            {
                theFormat += " (";
                theFormat += LongDistanceRule;
                theFormat += ") ";
            }
            theFormat += AreaCode;
            theFormat += LocalNumber;
            return theFormat;
        }
        public string getFormat6()
        {
            string theFormat = "\\+";
            theFormat += CountryCode;
            if (!string.IsNullOrEmpty(LongDistanceRule))
            {
                theFormat += LongDistanceRule;
            }
            theFormat += AreaCode;
            theFormat += LocalNumber;
            return theFormat;
        }
        public string getFormat7()
        {
            string theFormat = "\\+";
            theFormat += CountryCode;
            if (!string.IsNullOrEmpty(LongDistanceRule))
            {
                theFormat += " (";
                theFormat += LongDistanceRule;
                theFormat += ") ";
            }
            theFormat += AreaCode;
            theFormat += LocalNumber;
            return theFormat;
        }

        public string getFormat8()
        {
            string theFormat = LocalNumber;
            return theFormat;
        }

        /// <summary>
        /// Like getFormat3, but a local number gets no prefix at all.
        /// </summary>
        public string getFormat9()
        {
            string theFormat = "";
            if (CountryCode != LocalCountryCode)
            {
                theFormat += LocalInterRule;
                theFormat += CountryCode;
            }
            theFormat += AreaCode;
            theFormat += LocalNumber;
            return theFormat;
        }

        //To setup Local data - in case it is not set before.
        public static void setLocalData(string countryCode)
        {
            TelephonyCountryRule ctryrule = S4BBaseService.GetTelephonyCountryRule(countryCode);
            if (ctryrule != null)
            {
                log.Debug("Found and using country rule for " + countryCode + "...");

                S4BPhoneNumber.LocalInterRule = ctryrule.InternationalRule;
                S4BPhoneNumber.LocalCountryCode = ctryrule.CountryCode;
                S4BPhoneNumber.LocalLongDistRule = ctryrule.LongDistanceRule;
                S4BPhoneNumber.LocalAreaCode = "";                
                S4BPhoneNumber.LocalSameAreaRule = ctryrule.SameAreaRule;
            }
            else
            {
                log.Error("No country rule for " + countryCode + " can be found!!!");
            }
        }
    }
}
