/*
 * Converts between .NET strings and single-byte Windows-1252 values, and helps keep a character
 * window from splitting a UTF-16 surrogate pair. The surrogate helpers adjust a length k for a
 * window that starts at j. IsCp1252Char and ContainsNonCp1252 test whether text can be encoded,
 * and ToCp1252Bytes maps each char through ToCp1252Byte. The two FromCp1252 methods decode single
 * bytes through 32-entry tables indexed from 128. All members are static and share no mutable
 * state.
 */
namespace Support
{
        internal static class Windows1252Codec
        {
            #region XmlEncoder Compatibility

            // Implementationa based on ClosedXML's XmlEncoder
            public static void StepBackOverSurrogate(string s, int j, ref int k)
            {
                // i is the last index inside the window [j, j+k). Example: j=4, k=3 gives i=6; if
                // s[5] and s[6] form a surrogate pair, k drops to 2.
                int i = j + k - 1;
                // Index 0 can't hold a low half with a high half before it, so an i below 1
                // returns with k unchanged. A null string or an i past the end does the same.
                if (s == null || i < 1 || i >= s.Length) return;
                if (IsLowSurrogateAt(s, i))
                {
                    k--;
                }
            }

            public static void StepForwardOverSurrogate(string s, int j, ref int k)
            {
                // Example: j=2, k=2 gives i=3; if s[3] starts a pair with s[4], k grows to 3 so
                // the window takes in the low half. The check needs i+1 to be inside the string.
                int i = j + k - 1;
                if (s == null || i < 0 || i + 1 >= s.Length) return;
                if (IsSurrogatePairAt(s, i))
                {
                    k++;
                }
            }
            
            public static bool IsLowSurrogateAt(string s, int j)
            {
                if (s == null || j < 1 || j >= s.Length) return false;

                // A low half at j is found by checking for a whole pair that starts at j-1, so a
                // lone low surrogate with no high half before it returns false.
                return IsSurrogatePairAt(s.ToString(), j - 1);
            }

            public static bool IsSurrogatePairAt(string s, int j)
            {
                // char.IsSurrogatePair throws for a null string or an index out of range, which is
                // why the callers above check bounds first.
                return char.IsSurrogatePair(s, j);
            }

            // Implementation based on Cp1252XmlTranslator.Escape
            public static bool IsCp1252Char(int i)
            {
                // Code points 0x80 to 0x9F pass neither range test and aren't listed below, so
                // they return false, as do surrogate halves.
                if (i <= 127) return true;
                else if (i >= 0xA0 && i <= 0xFF) return true;

                // These are the same 27 code points that ToCp1252Byte maps to a byte other than
                // 0x1F.
                switch (i)
                {
                    case 0x0152:
                    case 0x0153:
                    case 0x0160:
                    case 0x0161:
                    case 0x0178:
                    case 0x017D:
                    case 0x017E:
                    case 0x0192:
                    case 0x02C6:
                    case 0x02DC:
                    case 0x2013:
                    case 0x2014:
                    case 0x2018:
                    case 0x2019:
                    case 0x201A:
                    case 0x201C:
                    case 0x201D:
                    case 0x201E:
                    case 0x2020:
                    case 0x2021:
                    case 0x2022:
                    case 0x2026:
                    case 0x2030:
                    case 0x2039:
                    case 0x203A:
                    case 0x20AC:
                    case 0x2122:
                        return true;
                }
                return false;
            }

            public static bool ContainsNonCp1252(string data)
            {
                // Each UTF-16 char is tested separately, so a surrogate pair is reported as
                // non-encodable on its high half. An empty string returns false, and a null string
                // throws when enumerated.
                foreach (int c in data)
                {
                    if (!IsCp1252Char(c))
                    {
                        return true;
                    }
                }
                return false;
            }

            public static byte ToCp1252Byte(int i)
            {
                // Each case returns at once, and values not listed fall through to the range test
                // below. 0x7F and five values in 0x80 to 0x9F are forced to 31, the same byte used
                // for unmappable input.
                switch (i)
                {
                    case 0x007F:
                    case 0x0081:
                    case 0x008D:
                    case 0x008F:
                    case 0x0090:
                    case 0x009D:
                        return 31;
                    case 0x0192:
                        return 131;
                    case 0x0152:
                        return 0x8C;
                    case 0x0153:
                        return 0x9C;
                    case 0x0160:
                        return 0x8A;
                    case 0x0161:
                        return 0x9A;
                    case 0x0178:
                        return 0x9F;
                    case 0x017D:
                        return 0x8E;
                    case 0x017E:
                        return 0x9E;
                    case 0x02C6:
                        return 0x88;
                    case 0x02DC:
                        return 0x98;
                    case 0x2013:
                        return 0x96;
                    case 0x2014:
                        return 0x97;
                    case 0x2018:
                        return 0x91;
                    case 0x2019:
                        return 0x92;
                    case 0x201A:
                        return 130;
                    case 0x201C:
                        return 0x93;
                    case 0x201D:
                        return 0x94;
                    case 0x201E:
                        return 0x84;
                    case 0x2020:
                        return 0x86;
                    case 0x2021:
                        return 0x87;
                    case 0x2022:
                        return 0x95;
                    case 0x2026:
                        return 0x85;
                    case 0x2030:
                        return 0x89;
                    case 0x2039:
                        return 0x8B;
                    case 0x203A:
                        return 0x9B;
                    case 0x20AC:
                        return 0x80;
                    case 0x2122:
                        return 0x99;
                }
                // Controls below 0x20, including tab and line feed, become 0x1F, as does anything
                // above 0xFF not handled above. Unlisted values in 0x80 to 0x9F, such as 0x85,
                // pass through as their own byte.
                if (i < 0x20 || i > 0xff)
                {
                    return 0x1f;
                }
                return (byte)i;
            }

            public static byte[] ToCp1252Bytes(string data)
            {
                // One byte is written per UTF-16 char, so the result has data.Length bytes and a
                // surrogate pair yields two 0x1F bytes.
                var buf = new byte[data.Length];
                for (int i=0;i<buf.Length;i++)
                {
                    int c = data[i];
                    buf[i] = ToCp1252Byte(c);
                }
                return buf;

            }
            #endregion

            #region StringDecoder Compatibility
            /// <summary>
            /// The table is indexed by byte minus 128, so its 32 entries cover bytes 128 to 159.
            /// </summary>
            private static readonly int[] CodePage_1252 = new int[]
            {
                0x20AC, 0x0081, 0x201A, 0x0192, 0x201E, 0x2026, 0x2020, 0x2021, 0x02C6, 0x2030, 0x0160, 0x2039, 0x0152, 0x008D, 0x017D,
                0x008F, 0x0090, 0x2018, 0x2019, 0x201C, 0x201D, 0x2022, 0x2013, 0x2014, 0x02DC, 0x2122, 0x0161, 0x203A, 0x0153, 0x009D,
                0x017E, 0x0178
            };

            public static char FromCp1252(byte c)
            {
                // Example: byte 128 reads entry 0 and byte 159 reads entry 31. Bytes 0 to 127 and
                // 160 to 255 are cast straight to char.
                if (c >= 128 && c - 128 < CodePage_1252.Length)
                {
                    return (char)CodePage_1252[c - 128];
                }
                return ((char)c);
            }

            /// <summary>
            /// This has the same layout as CodePage_1252, except that some slots hold 0x1F, so
            /// those bytes decode to the same 0x1F marker used for unmappable input.
            /// </summary>
            private static readonly int[] CodePage_1252_To_Unicode = new int[]
            {
                0x20AC, 0x001f, 0x201A, 0x0192, 0x201E, 0x2026, 0x2020, 0x2021, 0x02C6, 0x2030, 0x0160, 0x2039, 0x0152, 0x001f, 0x017D,
                0x001f, 0x001f, 0x2018, 0x2019, 0x201C, 0x201D, 0x2022, 0x2013, 0x2014, 0x02DC, 0x2122, 0x0161, 0x203A, 0x0153, 0x001f,
                0x017e, 0x0178
            };

            public static char FromCp1252Mapped(byte c)
            {
                // Bytes below 0x1F, such as tab, collapse to 0x1F, mirroring ToCp1252Byte. 0x1F
                // itself and 0x20 to 0x7F decode unchanged.
                if (c < 0x1f)
                {
                    return (char)0x1f;
                }
                else if (c >= 128 && c - 128 < CodePage_1252_To_Unicode.Length)
                {
                    return (char)CodePage_1252_To_Unicode[c - 128];
                }
                return ((char)c);
            }
            #endregion
        }
}
