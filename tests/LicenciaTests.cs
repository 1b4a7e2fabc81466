/*
 * Tests the licence-key functions of Licencia. A key made from a MAC-like string, a serial and a
 * date splits into five hex groups and carries that date. The date is recovered by
 * GetExpirationDateFromLicence, and an unreadable key yields yesterday. Desktop keys are four
 * groups of four uppercase hex digits and depend only on their inputs. CheckLicence is expected to
 * refuse every key on this machine.
 */
using System;
using Xunit;

namespace tools.Tests
{
    public class LicenciaTests
    {
        [Fact]
        public void Licence_keys_carry_their_date()
        {
            // Arguments: a MAC-like address, a serial and the expiration date encoded into the
            // key.
            string key = Licencia.CreateLicence("00:1A:2B:3C:4D:5E", "SN123", new DateTime(2027, 3, 31));
            string[] parts = key.Split('-');
            Assert.Equal(5, parts.Length);
            Assert.All(parts, p => Assert.Matches("^[0-9a-fA-F]+$", p));
            Assert.Equal(new DateTime(2027, 3, 31), Licencia.GetExpirationDateFromLicence(key));
            // Changing one hex digit of the address changes the key.
            Assert.NotEqual(key, Licencia.CreateLicence("00:1A:2B:3C:4D:5F", "SN123", new DateTime(2027, 3, 31)));

            // A key that cannot be decoded gives yesterday's date, i.e. one that has already
            // expired.
            Assert.Equal(DateTime.Today.AddDays(-1), Licencia.GetExpirationDateFromLicence("nonsense-1-2-3-4"));
        }

        [Fact]
        public void Desktop_licence_is_four_stable_groups()
        {
            string key = Licencia.CreateDesktopLicence("00:1A:2B:3C:4D:5E", "SN123");
            Assert.Matches("^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$", key);
            // The same inputs give the same desktop key every time, and a different serial changes
            // it.
            Assert.Equal(key, Licencia.CreateDesktopLicence("00:1A:2B:3C:4D:5E", "SN123"));
            Assert.NotEqual(key, Licencia.CreateDesktopLicence("00:1A:2B:3C:4D:5E", "SN124"));
        }

        [Fact]
        public void CheckLicence_refuses_here()
        {
            // Empty and three-group keys are refused.
            Assert.False(Licencia.CheckLicence(""));
            Assert.False(Licencia.CheckLicence("A-B-C"));

            // WMI is not implemented on Mono: no key of this machine can be read, so none passes.
            string key = Licencia.CreateLicence("00:1A:2B:3C:4D:5E", "SN123", DateTime.Today.AddYears(1));
            bool passed = false;
            // If the check throws NotImplementedException, passed stays false.
            try { passed = Licencia.CheckLicence(key); }
            catch (NotImplementedException) { }
            Assert.False(passed);
        }
    }
}
