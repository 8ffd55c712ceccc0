/*
 * Holds each country's dialing rules, loaded from the Windows telephony country list in the local
 * machine registry. LoadGlobalTelephonyRules appends one TelephonyCountryRule per registry subkey
 * and cuts each rule string down to its first run of digits through GetStrippedNumber.
 * GetTelephonyCountryRule and IsCountryCodeValid then look rules up by country code, and logAll
 * writes them all to the debug log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CDCOCTILib.Domain.Entities;
using Microsoft.Win32;

namespace CDCOCTILib.Domain.Aggregates
{
    public class TelephonyCountryRules: List<TelephonyCountryRule>
    {
        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public TelephonyCountryRules()
        {
        }

        public TelephonyCountryRules(IEnumerable<TelephonyCountryRule> collection)
        {
            AddRange(collection);
        }

        /// <summary>
        /// Linear search by exact, case-sensitive string match. Returns the first matching rule, or
        /// null when none matches, which includes an empty list.
        /// </summary>
        public TelephonyCountryRule GetTelephonyCountryRule(string sCountryCode)
        {
            TelephonyCountryRule retval = null;
            foreach (TelephonyCountryRule rule in this)
            {
                if (rule.CountryCode == sCountryCode)
                {
                    retval = rule;
                    break;
                }
            }
            return retval;
        }

        public bool IsCountryCodeValid(string sCountryCode)
        {
            return GetTelephonyCountryRule(sCountryCode) != null;
        }

        /// <summary>
        /// Read telephony rules from local machine registry
        /// </summary>
        public bool LoadGlobalTelephonyRules()
        {
            // Returns true only when a country list key was found. Rules are appended, so a second
            // call adds a second copy of each and lookups return the first copy. Rules added
            // before an exception stay in the list while false is returned.
            bool retval = false;
            RegistryKey baseKey = null;
            RegistryKey countryListKey = null;
            try
            {
                baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                if (baseKey == null)
                {
                    baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    log.Debug("TelephonyCountryRules.LoadGlobalTelephonyRules read from 32bit registry");
                }
                else
                {
                    log.Debug("TelephonyCountryRules.LoadGlobalTelephonyRules read from 64bit registry");
                }
          
                countryListKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Telephony\Country List");
                // If neither key name exists, nothing is added and false is returned.
                if (countryListKey == null)
                {
                    countryListKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Telephony\Country/region List");
                }
                if (countryListKey != null)
                {
                    foreach (string subKeyName in countryListKey.GetSubKeyNames())
                    {
                        using (RegistryKey countryKey = countryListKey.OpenSubKey(subKeyName))
                        {
                            TelephonyCountryRule rule = new TelephonyCountryRule();
                            // CountryCode is read through ToString rather than a cast, so a
                            // numeric registry value still becomes text. The other values are cast
                            // to string, so a non-string value throws there and ends the load.
                            rule.CountryCode = countryKey.GetValue("CountryCode", "").ToString();
                            rule.InternationalRule = (string)countryKey.GetValue("InternationalRule", "");
                            rule.LongDistanceRule = (string)countryKey.GetValue("LongDistanceRule", "");
                            rule.Name = (string)countryKey.GetValue("Name", "");
                            rule.SameAreaRule = (string)countryKey.GetValue("SameAreaRule", "");

                            // Only the first run of digits of each rule is kept.
                            rule.InternationalRule = TelephonyCountryRules.GetStrippedNumber(rule.InternationalRule);
                            rule.LongDistanceRule = TelephonyCountryRules.GetStrippedNumber(rule.LongDistanceRule);
                            rule.SameAreaRule = TelephonyCountryRules.GetStrippedNumber(rule.SameAreaRule);

                            this.Add(rule);
                        }
                    }
                    retval = true;
                }
            }
            catch (Exception ex)
            {
                log.Error("Error loading Country Lists from Registry", ex);
                retval = false;
            }
            finally
            {
                // Both keys are closed even on failure; each country subkey is closed by its using
                // block.
                countryListKey?.Close();
                baseKey?.Close();
            }
            return retval;
        }

        public void logAll()
        {
            log.Debug("All TelephonyCountryRules:");
            foreach (TelephonyCountryRule rule in this)
            {
                rule.LogMe();
            }
        }

        /// <summary>
        /// Returns the first contiguous run of digits and ignores everything before and after it.
        /// Example: "ab12c34" gives "12", a string with no digits gives an empty string, and null
        /// throws.
        /// </summary>
        public static string GetStrippedNumber(string original)
        {
            string digits = "";
            bool inDigits = false;
            foreach (char ch in original)
            {
                if (char.IsDigit(ch))
                {
                    digits = digits + ch.ToString();
                    inDigits = true;
                }
                else if (inDigits)
                {
                    break;
                }
            }
            return digits;
        }

    }
}
