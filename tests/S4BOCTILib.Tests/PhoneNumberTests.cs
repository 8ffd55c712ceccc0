/*
 * Checks how S4BPhoneNumber splits a number into country code and local number, its nine output
 * formats, and the country rules behind them. The constructor sets the local country to 49 before
 * every test, because xUnit builds a new instance per test. The local data is static, so a test
 * that switches it, as SetLocalDataSwitchesTheLocalCountry does, leaves it changed for later tests
 * in the same process until the next reset.
 */
using CDCOCTILib.Domain.Aggregates;
using S4BOCTILib.Domain.Entities;
using S4BOCTILib.Domain.Services;
using Xunit;

namespace S4BOCTILib.Tests
{
    /// <summary>
    /// Phone numbers parsed with the country rules of the registry.
    /// </summary>
    public class PhoneNumberTests
    {
        public PhoneNumberTests()
        {
            S4BPhoneNumber.setLocalData("49");
        }

        [Fact]
        public void InternationalNumberAndItsFormats()
        {
            // Worked split: +4930123456 loses the plus, 49 becomes the country code, and 30123456
            // is left as the local number.
            S4BPhoneNumber n = new S4BPhoneNumber("+4930123456");
            Assert.Equal("49", n.CountryCode);
            Assert.Equal("30123456", n.LocalNumber);
            Assert.Equal("004930123456", n.getFormat1());
            // Formats 2, 6 and 7 begin with an escaped plus; the backslash is part of the expected
            // string.
            Assert.Equal("\\+4930123456", n.getFormat2());
            // For a local-country number, format 3 is the national form with the long-distance 0
            // in front, and formats 8 and 9 are the bare local number.
            Assert.Equal("030123456", n.getFormat3());
            Assert.Equal("0049030123456", n.getFormat4());
            Assert.Equal("0049 (0) 30123456", n.getFormat5());
            Assert.Equal("\\+49030123456", n.getFormat6());
            Assert.Equal("\\+49 (0) 30123456", n.getFormat7());
            Assert.Equal("30123456", n.getFormat8());
            Assert.Equal("30123456", n.getFormat9());
        }

        [Fact]
        public void NumberTypesFollowTheLocalRules()
        {
            // international rule, country code found as the shortest valid prefix
            S4BPhoneNumber uk = new S4BPhoneNumber("00442079460000");
            // 00 is the international rule of the local country 49, so 0044… is international. 4
            // alone is not a valid code (see the last test), so 44 is taken.
            Assert.Equal("44", uk.CountryCode);
            Assert.Equal("2079460000", uk.LocalNumber);
            // foreign numbers keep the international prefix in formats 3 and 9
            S4BPhoneNumber us = new S4BPhoneNumber("+12125550100");
            Assert.Equal("1", us.CountryCode);
            // For a foreign number, format 3 is the local international rule 00 followed by the
            // full number, not a national form.
            Assert.Equal("0012125550100", us.getFormat3());
            Assert.Equal("0012125550100", us.getFormat9());
            // a long-distance digit after the country code goes
            Assert.Equal("30123", new S4BPhoneNumber("+49030123").LocalNumber);
            // long distance: the local country, without the long-distance digit
            S4BPhoneNumber ld = new S4BPhoneNumber("0301234");
            // 0301234 begins with the long-distance 0 of country 49, so it is read as national:
            // country 49 and local number 301234.
            Assert.Equal("49", ld.CountryCode);
            Assert.Equal("301234", ld.LocalNumber);
            // internal: kept as it is
            S4BPhoneNumber intern = new S4BPhoneNumber("4711");
            Assert.Equal("4711", intern.LocalNumber);
            Assert.Equal("4711", intern.getFormat9());
            // an unknown country code leaves the number unsplit
            Assert.Equal("", new S4BPhoneNumber("+999123").CountryCode);
        }

        [Fact]
        public void SetLocalDataSwitchesTheLocalCountry()
        {
            S4BPhoneNumber.setLocalData("1");
            Assert.Equal("011", S4BPhoneNumber.LocalInterRule);
            // With 1 as the local country, this number is split into country 1 and the ten digits
            // after it.
            S4BPhoneNumber ld = new S4BPhoneNumber("12125550100");
            Assert.Equal("1", ld.CountryCode);
            Assert.Equal("2125550100", ld.LocalNumber);
            // +4930123 is now foreign, so format 3 puts the local international rule 011 in front
            // of 4930123.
            Assert.Equal("0114930123", new S4BPhoneNumber("+4930123").getFormat3());

            // an unknown country keeps the local data
            S4BPhoneNumber.setLocalData("999");
            Assert.Equal("1", S4BPhoneNumber.LocalCountryCode);
        }

        [Fact]
        public void CountryRulesComeFromTheRegistry()
        {
            Assert.Equal("011", S4BBaseService.GetTelephonyCountryRule("1").InternationalRule);
            Assert.Equal("0", S4BBaseService.GetTelephonyCountryRule("44").LongDistanceRule);
            Assert.Equal("", S4BBaseService.GetTelephonyCountryRule("33").SameAreaRule);
            Assert.True(S4BBaseService.IsCountryCodeValid("49"));
            Assert.False(S4BBaseService.IsCountryCodeValid("4"));
            // An unknown code gives null rather than an empty rule, so callers must check before
            // reading fields.
            Assert.Null(S4BBaseService.GetTelephonyCountryRule("999"));

            TelephonyCountryRules rules = new TelephonyCountryRules();
            // The separate instance is loaded explicitly before it is asked for France's rule.
            Assert.True(rules.LoadGlobalTelephonyRules());
            Assert.Equal("France", rules.GetTelephonyCountryRule("33").Name);
            Assert.Equal("1", TelephonyCountryRules.GetStrippedNumber("x1y2"));
        }
    }
}
