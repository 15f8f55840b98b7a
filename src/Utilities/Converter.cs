/*
 * Converts between IP address bytes and a long, and back to dotted text.
 */
using SignageWin.Exceptions;
using System;
using System.Linq;
using System.Net;

namespace SignageWin.Utilities {
    public static class Converter {
        public static long IpAddressToLong(byte[] ipAddress) {
            
            // Accepts up to 8 bytes, the width of a long.
            if (ipAddress.Length > 8) {
                throw new SignageWin.Exceptions.ParameterException("IPアドレスの値が不正です。");
            }

            var newIpAddr = new byte[8];
            // The bytes are reversed and zero-padded to 8, then read with BitConverter in the
            // machine's byte order. On a little-endian machine, {192,168,0,1} gives 0xC0A80001 =
            // 3232235521.
            var reverseIpAddr = ipAddress.Reverse().ToArray(); // バイト順を反転

            Array.Copy(reverseIpAddr, newIpAddr, ipAddress.Length);
            return BitConverter.ToInt64(newIpAddr, 0);
        }

        /// <summary>
        /// Returns an empty string for null.
        /// </summary>
        public static string LongToIpAddress(long? ipAddress) {
            string result = string.Empty;
            if (ipAddress.HasValue) {
                IPAddress ipaddr = new IPAddress(ipAddress.Value);

                foreach (byte b in ipaddr.GetAddressBytes().Reverse()) {
                    if (!string.IsNullOrEmpty(result)) {
                        result += ".";
                    }
                    result += b.ToString();
                }
            }
            return result;
        }

    }

}
