/*
 * Builds and checks licence keys tied to a machine's MAC addresses and disk serial numbers.
 * CreateLicence hashes a fixed prefix, a MAC, a disk serial and an expiry date held as a
 * year-day-month number, keeps every second character of the hash and lays it out as four groups
 * after an encoded date. CheckLicence reads the date back from a key and rebuilds the key for each
 * disk and MAC pair until one matches. CreateDesktopLicence makes a dateless four-group key from
 * the same kind of hash.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;

namespace tools {
    public class Licencia {
        /// <summary>
        /// Collects MacAddress values from WMI adapter configurations, keeping those with six
        /// colon-separated groups; an adapter whose value is null throws inside the try and is
        /// skipped.
        /// </summary>
        public static string[] GetMacAddress() {
            List<string> result = new List<string>();
            ManagementClass managementClass = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection moc = managementClass.GetInstances();
            foreach (ManagementObject mo in moc) {
                foreach (PropertyData property in mo.Properties) {
                    string propertyName = property.Name.ToLower();
                    if (string.IsNullOrEmpty(propertyName) == false && propertyName.Equals("macaddress") == true) {
                        try {
                            if (property.Value.ToString().Split(':').Length == 6) {
                                result.Add((string)property.Value);
                            }
                        }
                        catch (Exception) { };
                    }
                }
            }

            // Copies the list into an array; with no matching adapter the array is empty.
            string[] ret = null;
            try {
                ret = new string[result.Count];
                int index = 0;
                foreach (string mac in result) {
                    ret[index] = mac;
                    index++;
                }
            }
            catch (Exception) { }

            return ret;
        }
        public static string CreateLicence(string mac, string diskSN, DateTime fechaCaducidad) {
            // Format yyyyddMM puts the day before the month; GetExpirationDateFromLicence reads
            // the digits back in that same order.
            long fechaCaducidadEntera = long.Parse(fechaCaducidad.ToString("yyyyddMM"));
            string fechaCaducidadTexto = TEA.tea.ConvertToString(fechaCaducidadEntera);

            string source = "LICENCE_SALT_PLACEHOLDER" + mac + diskSN + fechaCaducidadEntera;

            string hashedStr = TEA.tea.md5(source);

            int counter = 0;
            string idSN = "";
            // Keeps the characters at odd positions 1, 3, 5 and so on; the layout below needs at
            // least 16 of them or Substring throws.
            foreach (char e in hashedStr) {
                if ((counter & 0x1) == 1) {
                    idSN += e.ToString();
                }
                counter++;
            }

            StringBuilder req = new StringBuilder();
            req.Append(fechaCaducidadTexto + "-");
            // Groups are written last first, characters 12-15, then 8-11, 4-7 and 0-3, giving a
            // key of five dash-separated parts, which CheckLicence requires.
            for (int iqw = 3; iqw >= 0; iqw--) {
                req.Append(idSN.Substring(iqw * 4, 4));
                if (iqw > 0) req.Append("-");
            }

            return req.ToString();
        }
        public static string CreateDesktopLicence(string mac, string diskSN) {
            string source = "DESKTOP_SALT_PLACEHOLDER" + mac + diskSN;

            string hashedStr = TEA.tea.md5(source);

            int counter = 0;
            string idSN = "";
            foreach (char e in hashedStr) {
                if ((counter & 0x1) == 1) {
                    idSN += e.ToString();
                }
                counter++;
            }

            string[] licence = new string[4];
            // Unlike CreateLicence, groups keep their order and the key is upper-cased.
            for (int iqw = 0; iqw < licence.Length; iqw++) {
                licence[iqw] = idSN.Substring(iqw * 4, 4);
            }
            idSN = "";
            for (counter = 0; counter < licence.Length - 1; counter++) {
                idSN += licence[counter] + "-";
            }
            idSN += licence[counter];
            return idSN.ToUpper();
        }
        /// <summary>
        /// Any parse failure returns yesterday, a date already past.
        /// </summary>
        public static DateTime GetExpirationDateFromLicence(string licenceConfigurated) {
            try {
                long fechaCaducidadEntera = TEA.tea.ConvertToLong(licenceConfigurated.Split('-')[0]);
                string fechaCaducidadTexto = fechaCaducidadEntera.ToString();
                int año = int.Parse(fechaCaducidadTexto.Substring(0, 4));
                int dia = int.Parse(fechaCaducidadTexto.Substring(4, 2));
                int mes = int.Parse(fechaCaducidadTexto.Substring(6, 2));
                return new DateTime(año, mes, dia);
            }
            catch (Exception) {
            }

            return DateTime.Today.AddDays(-1);
        }
        public static bool CheckLicence(string licenceConfigurated) {
            char[] charSeparators = new char[] { '-' };
            if (string.IsNullOrEmpty(licenceConfigurated)) return false;
            if (licenceConfigurated.Split(charSeparators).Length != 5) return false;

            // The date comes from the key itself, so a key whose date part was changed no longer
            // matches the rebuilt one.
            DateTime fechaCaducidad = GetExpirationDateFromLicence(licenceConfigurated);

            string[] discos = TEA.tea.GetDiskSN();
            string[] macs = Licencia.GetMacAddress();
            // With no disk serial or MAC list no key can match.
            if (discos == null || macs == null) return false;

            foreach (string diskSN in discos) {
                if (string.IsNullOrEmpty(diskSN) == false) {
                    foreach (string mac in macs) {
                        if (string.IsNullOrEmpty(mac) == false) {
                            string licence = Licencia.CreateLicence(mac, diskSN, fechaCaducidad);
                            if (licenceConfigurated.Equals(licence) == true) return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
