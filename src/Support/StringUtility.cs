using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TrackIt.Utility.Common
{
    public static class StringUtility
    {
        /// <summary>
        /// Undoes the escapes of a DN attribute value (RFC 4514): a backslash before a special
        /// character stands for that character, and a backslash before two hex digits stands for
        /// one byte of the UTF-8 value, e.g. "Smith\, John" and "Smith\2C John" both give
        /// "Smith, John".
        /// </summary>
        public static string Unescape(string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOf('\\') < 0)
            {
                return value;
            }

            var result = new StringBuilder();
            var bytes = new List<byte>();
            for (int index = 0; index < value.Length; index++)
            {
                byte hexByte;
                if (value[index] == '\\' && index + 2 < value.Length
                    && byte.TryParse(value.Substring(index + 1, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out hexByte))
                {
                    bytes.Add(hexByte);
                    index += 2;
                    continue;
                }

                FlushBytes(bytes, result);
                if (value[index] == '\\' && index + 1 < value.Length)
                {
                    index++;
                }
                result.Append(value[index]);
            }
            FlushBytes(bytes, result);
            return result.ToString();
        }

        private static void FlushBytes(List<byte> bytes, StringBuilder result)
        {
            if (bytes.Count > 0)
            {
                result.Append(Encoding.UTF8.GetString(bytes.ToArray()));
                bytes.Clear();
            }
        }
    }
}
