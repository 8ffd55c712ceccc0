/*
 * Checks how S4BBaseService reads its profile from the current user's registry under ProfilePath,
 * the defaults and limits it applies, and how its setters write back. Values are stored with
 * Registry.SetValue before a new service is built, because a new service already reflects them
 * without further calls. useCallerID is static, and ReadsTheProfile switches it on.
 */
using CDCOCTILib.Domain.Aggregates;
using Microsoft.Win32;
using S4BOCTILib.Domain.Aggregates;
using S4BOCTILib.Domain.Services;
using Xunit;

namespace S4BOCTILib.Tests
{
    /// <summary>
    /// The profile in the registry.
    /// </summary>
    public class RegistryProfileTests : S4BTestBase
    {
        private static S4BBaseService NewService()
        {
            return new S4BBaseService("2", new EndedCalls(), new DialedNumbers(), new SwitchedCallIds());
        }

        private static void Set(string name, object value)
        {
            // Registry.SetValue creates the key if it is missing. A string is stored as REG_SZ and
            // an int as REG_DWORD.
            Registry.SetValue(@"HKEY_CURRENT_USER\" + ProfilePath, name, value);
        }

        private static object Get(string name, string area = "")
        {
            // Returns null when the key or the value is missing. area appends a subkey such as
            // \OCTI.
            return Registry.GetValue(@"HKEY_CURRENT_USER\" + ProfilePath + area, name, null);
        }

        [Fact]
        public void ReadsTheProfile()
        {
            Set("OCTIURL", "http://127.0.0.1:1/OCTI/");
            Set("OCTIUser", "alice");
            Set("SwitchURL", "http://127.0.0.1:1/Switch/");
            Set("OCTIWSPollInterval", "2500");
            Set("Language", "1000");
            // A CallerIDOwnerTel of 1 switches the static useCallerID on.
            Set("CallerIDOwnerTel", "1");
            S4BBaseService service = NewService();
            Assert.True(service.readS4BSettingsFromRegistry());

            Assert.Equal("S4BOCTI", service.S4BProductname);
            Assert.Equal("http://127.0.0.1:1/OCTI/", service.OCTIURL);
            Assert.Equal("alice", service.OCTIUser);
            Assert.Equal("http://127.0.0.1:1/Switch/", service.SwitchURL);
            Assert.True(service.allowedToUseMirageCloud);
            Assert.Equal(2500, service.OCTIWSPollInterval);
            Assert.Equal(1000, service.Language);
            Assert.True(S4BBaseService.useCallerID);
        }

        [Fact]
        public void DefaultsAndClampedValues()
        {
            S4BBaseService service = NewService();
            Assert.EndsWith("OpenCTIWebService2/OpenCTI.asmx/", service.OCTIURL);
            // With nothing stored, the poll interval is 1500 and the language is 2000.
            Assert.Equal(1500, service.OCTIWSPollInterval);
            Assert.Equal(2000, service.Language);
            Assert.False(S4BBaseService.useCallerID);

            Set("OCTIWSPollInterval", "50");
            Set("Language", "3000");
            service = NewService();
            // The poll interval is clamped to 100 to 10000, so 50 reads as 100 and 20000 as 10000.
            // The unknown language 3000 falls back to 2000.
            Assert.Equal(100, service.OCTIWSPollInterval);
            Assert.Equal(2000, service.Language);
            Set("OCTIWSPollInterval", "20000");
            Assert.Equal(10000, NewService().OCTIWSPollInterval);

            // a licence value that is no multiple of 37 forbids the cloud
            Set("OCTIC", 1);
            Assert.False(NewService().allowedToUseMirageCloud);
        }

        [Fact]
        public void SettersStoreTheirValue()
        {
            S4BBaseService service = NewService();
            service.OCTIWSPollInterval = 50;
            // The setter clamps before storing, so 50 is written as the string "100".
            Assert.Equal("100", Get("OCTIWSPollInterval"));
            service.Language = 1000;
            Assert.Equal("1000", Get("Language"));
            // An invalid language is not stored. The getter gives the default 2000, while the
            // registry keeps the earlier 1000.
            service.Language = 5;
            Assert.Equal(2000, service.Language);
            Assert.Equal("1000", Get("Language"));

            Assert.True(service.SaveUsernameInS4BRegistry("bob"));
            Assert.Equal("bob", Get("OCTIUser"));
            Assert.Equal("bob", service.OCTIUser);
            // The URL goes both to the profile's OCTIURL and to OCTIURL in its OCTI subkey.
            Assert.True(service.SaveURLInDALRIVIKRegistry("http://127.0.0.1:1/x/"));
            Assert.Equal("http://127.0.0.1:1/x/", Get("OCTIURL"));
            Assert.Equal("http://127.0.0.1:1/x/", Get("OCTIURL", @"\OCTI"));
        }

        [Fact]
        public void SetInS4BRegistryTellsWhetherTheValueChanged()
        {
            bool changed;
            // The first write of "0" reports a change, and the identical second one does not. An
            // empty path or a missing subkey makes the call return false.
            Assert.True(S4BBaseService.setInS4BRegistry(ProfilePath, "ExternalDigit", "0", out changed, false));
            Assert.True(changed);
            Assert.True(S4BBaseService.setInS4BRegistry(ProfilePath, "ExternalDigit", "0", out changed, false));
            Assert.False(changed);
            Assert.False(S4BBaseService.setInS4BRegistry("", "ExternalDigit", "0", out changed, false));
            Assert.False(S4BBaseService.setInS4BRegistry(ProfilePath + @"\missing", "ExternalDigit", "0", out changed, false));
        }
    }
}
