using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace TEA {
    /// <summary>
    /// Helpers of the licence keys: an MD5 digest, a long enciphered as one 64-bit TEA block and
    /// written as hex text (no '-', since the key is split on '-'), and this machine's disk serial
    /// numbers.
    /// </summary>
    public class tea {
        // Placeholder key, like the salts in Licencia.cs.
        private static readonly uint[] KEY = { 0x4B45595F, 0x504C4143, 0x45484F4C, 0x4445525F };
        private const uint DELTA = 0x9E3779B9;

        public static string md5(string text) {
            using (MD5 md5 = MD5.Create()) {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(text))) {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public static string ConvertToString(long value) {
            uint v0 = (uint)((ulong)value >> 32), v1 = (uint)value, sum = 0;
            for (int i = 0; i < 32; i++) {
                sum += DELTA;
                v0 += ((v1 << 4) + KEY[0]) ^ (v1 + sum) ^ ((v1 >> 5) + KEY[1]);
                v1 += ((v0 << 4) + KEY[2]) ^ (v0 + sum) ^ ((v0 >> 5) + KEY[3]);
            }
            return (((ulong)v0 << 32) | v1).ToString("X16");
        }

        public static long ConvertToLong(string text) {
            ulong block = Convert.ToUInt64(text, 16);
            uint v0 = (uint)(block >> 32), v1 = (uint)block, sum = unchecked(DELTA * 32);
            for (int i = 0; i < 32; i++) {
                v1 -= ((v0 << 4) + KEY[2]) ^ (v0 + sum) ^ ((v0 >> 5) + KEY[3]);
                v0 -= ((v1 << 4) + KEY[0]) ^ (v1 + sum) ^ ((v1 >> 5) + KEY[1]);
                sum -= DELTA;
            }
            return (long)(((ulong)v0 << 32) | v1);
        }

        /// <summary>
        /// Serial numbers of this machine's disks, read through WMI as Licencia.GetMacAddress
        /// reads the MAC addresses.
        /// </summary>
        public static string[] GetDiskSN() {
            List<string> result = new List<string>();
            ManagementClass managementClass = new ManagementClass("Win32_PhysicalMedia");
            foreach (ManagementObject mo in managementClass.GetInstances()) {
                try {
                    string serial = mo["SerialNumber"].ToString().Trim();
                    if (serial.Length > 0) result.Add(serial);
                }
                catch (Exception) { }
            }
            return result.ToArray();
        }
    }
}
