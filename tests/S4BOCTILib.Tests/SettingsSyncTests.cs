/*
 * Checks how S4BBaseService writes the CRM's dialing settings into the profile's registry: which
 * settings map to which registry values, when the RestartDALRIVIK flag is set, and how the four
 * prefix add and remove settings become presets and the static inbound cut and prefix.
 */
using System.Collections.Generic;
using CDCOCTILib.Domain.Aggregates;
using Microsoft.Win32;
using OpenCTILibrary.Domain.Aggregates;
using OpenCTILibrary.Domain.Entities;
using S4BOCTILib.Domain.Aggregates;
using S4BOCTILib.Domain.Services;
using Xunit;

namespace S4BOCTILib.Tests
{
    /// <summary>
    /// The CRM's settings written to the profile's OCTI area.
    /// </summary>
    public class SettingsSyncTests : S4BTestBase
    {
        private readonly S4BBaseService service = new S4BBaseService("", new EndedCalls(), new DialedNumbers(), new SwitchedCallIds());

        private static object Get(string name, string area = @"\OCTI")
        {
            // Registry.GetValue gives null when the value or key is missing, which the null
            // assertions rely on; an empty area reads the profile key itself.
            return Registry.GetValue(@"HKEY_CURRENT_USER\" + ProfilePath + area, name, null);
        }

        private static OpenCTISettings Settings(params string[] keyValues)
        {
            List<OpenCTISetting> list = new List<OpenCTISetting>();
            // Keys and values alternate, so ("/a", "1") gives one setting; an odd count throws at
            // keyValues[i + 1].
            for (int i = 0; i < keyValues.Length; i += 2) list.Add(new OpenCTISetting { Key = keyValues[i], Value = keyValues[i + 1] });
            return new OpenCTISettings(list);
        }

        [Fact]
        public void KnownSettingsAreSyncedAndRestartIsAskedOnlyOnChange()
        {
            OpenCTISettings settings = Settings("/reqDialingOptions/reqDontShowInternalCalls", "y", "/reqDialingOptions/reqInternalMaxLen", "4",
                "/reqDialingOptions/reqOutsidePrefix", "0", "/reqDialingOptions/reqIncomingPrefixToRemove", "+49", "/unknown", "x");
            Assert.True(service.syncSettingsWithS4BRegistry(settings));
            // Each expectation follows from the input: "y" is stored as "1", an internal maximum
            // length of 4 as an external minimum length of 5, and the unknown key is not written.
            Assert.Equal("1", Get("DontShowInternal"));
            Assert.Equal("5", Get("ExternalMinLen"));
            Assert.Equal("0", Get("ExternalDigit"));
            Assert.Null(Get("/unknown"));
            Assert.Equal("1", Get("RestartDALRIVIK", ""));

            // With the flag deleted, syncing the same settings again still returns true but leaves
            // the flag unset, because no value changed.
            Registry.CurrentUser.OpenSubKey(ProfilePath, true).DeleteValue("RestartDALRIVIK");
            Assert.True(service.syncSettingsWithS4BRegistry(settings));
            Assert.Null(Get("RestartDALRIVIK", ""));
        }

        [Theory]
        [InlineData("0", "+49", "", "", "0", "+49", "2", "", "0")]
        [InlineData("", "", "+49", "0", "+49", "0", "1", "+49", "")]
        [InlineData("0", "", "", "", "0", "", "2", "", "0")]
        [InlineData("", "", "+49", "", "+49", "", "1", "+49", "")]
        [InlineData("", "", "", "0", "", "0", "1", "", "")]
        [InlineData("", "0", "", "", "", "0", "2", "", "")]
        [InlineData("0", "", "", "0", "", "0", "1", "", "")]
        [InlineData("", "", "", "", "", "", "1", "", "")]
        public void PrefixSettingsBecomePresets(string incAdd, string outAdd, string incRem, string outRem, string presetIn, string presetOut, string presetMode, string cut, string prefix)
        {
            // an earlier sync's inbound cut and prefix
            S4BBaseService.cutAtInbound = "+";
            S4BBaseService.addPrefixInbound = "00";
            bool changed;
            // Per row: add values alone give mode 2, e.g. incoming add "0" and outgoing add "+49"
            // give presets "0" and "+49" and inbound prefix "0"; any remove value, and an
            // all-empty row, gives mode 1 and drops the add values, and an incoming remove becomes
            // the inbound cut. No row expects "+" or "00" back, so both statics are overwritten,
            // even with empty strings.
            Assert.True(service.syncIncOutRemAddInS4BRegistry(incAdd, outAdd, incRem, outRem, out changed));
            Assert.Equal(new object[] { presetIn, presetOut, presetMode, cut, prefix },
                new object[] { Get("PresetIn"), Get("PresetOut"), Get("PresetMode"), S4BBaseService.cutAtInbound, S4BBaseService.addPrefixInbound });
        }
    }
}
