/*
 * Converts IEC 61131-3 variable values between raw byte buffers and display text, in both
 * directions. GetString decodes a buffer into text and GetBytes parses text into a buffer. Each
 * method first passes the declared type through normalizeType, then picks a branch by exact,
 * case-sensitive type name. Numeric types go through BitConverter, so multi-byte values follow the
 * host's byte order. The date and time types share one 16-byte layout: an unsigned 64-bit count of
 * seconds since 1970-01-01, followed by an unsigned 64-bit nanosecond part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Welsarel.Studio.Axes
{
    // Encoding for IEC61131-3 variables
    class IecEncoding
    {
        /// <summary>
        /// Strips every leading '*' and everything from the first '(' on, so "*STRING(80)" becomes
        /// "STRING". Type names without these marks pass through unchanged.
        /// </summary>
        private string normalizeType(string type)
        {
            string _type = type;
            while (_type.StartsWith("*"))
                _type = _type.Substring(1);
            int pos = _type.IndexOf("(");
            if (pos >= 0)
                _type = _type.Substring(0, pos);
            return _type;
        }

        // Returns a human-readable text for the given IEC value, based on its data type
        public string GetString(string type, byte[] data)
        {
            string _type = normalizeType(type);

            // BOOL prints the first byte as a decimal number, so a stored 1 gives "1" and any
            // other non-zero byte shows as its own value.
            if (_type == "BOOL")
            {
                int val = data[0];
                return val.ToString();
            }
            else if (_type == "BYTE")
            {
                uint val8 = data[0];
                // Upper-case hex without leading zeros, so 10 gives "16#A". WORD, DWORD and LWORD
                // below use the same prefix and format.
                return "16#"+val8.ToString("X");
            }
            else if (_type == "WORD")
            {
                // BitConverter reads from offset 0 in host byte order, and a buffer shorter than
                // the type's size makes it throw.
                UInt16 val16 = BitConverter.ToUInt16(data, 0);
                return "16#"+val16.ToString("X");
            }
            else if (_type == "DWORD")
            {
                UInt32 val32 = BitConverter.ToUInt32(data, 0);
                return "16#"+val32.ToString("X");
            }
            else if (_type == "LWORD")
            {
                UInt64 val64 = BitConverter.ToUInt64(data, 0);
                return "16#"+val64.ToString("X");
            }
            else if (_type == "SINT")
            {
                // The cast to sbyte reads the byte as signed, so 0xFF gives "-1".
                int val8 = (sbyte)data[0];
                return val8.ToString();
            }
            else if (_type == "INT")
            {
                short val16 = BitConverter.ToInt16(data, 0);
                return val16.ToString();
            }
            else if (_type == "DINT")
            {
                int val32 = BitConverter.ToInt32(data, 0);
                return val32.ToString();
            }
            else if (_type == "LINT")
            {
                Int64 val64 = BitConverter.ToInt64(data, 0);
                return val64.ToString();
            }
            else if (_type == "USINT")
            {
                uint val8 = data[0];
                return val8.ToString();
            }
            else if (_type == "UINT")
            {
                UInt16 val16 = BitConverter.ToUInt16(data, 0);
                return val16.ToString();
            }
            else if (_type == "UDINT")
            {
                UInt32 val32 = BitConverter.ToUInt32(data, 0);
                return val32.ToString();
            }
            else if (_type == "ULINT")
            {
                UInt64 val64 = BitConverter.ToUInt64(data, 0);
                return val64.ToString();
            }
            else if (_type == "REAL")
            {
                Single val32 = BitConverter.ToSingle(data, 0);
                // REAL and LREAL text follows the current culture's number format, including its
                // decimal separator.
                return val32.ToString();
            }
            else if (_type == "LREAL")
            {
                Double val64 = BitConverter.ToDouble(data, 0);
                return val64.ToString();
            }
            else if (_type == "DT")
            {
                // Bytes 0-7 hold seconds since 1970-01-01 and bytes 8-15 hold nanoseconds. The
                // nanoseconds are truncated to whole milliseconds.
                UInt64 val64 = BitConverter.ToUInt64(data, 0);
                UInt64 ns64 = BitConverter.ToUInt64(data, 8);

                var msec = (int)(ns64/1000000);
                // The seconds count is split into seconds, minutes, hours and whole days. Example:
                // 90061 s with 500000000 ns gives 1 day, 1 h, 1 min, 1 s and 500 ms.
                var secs = (int)(val64 % 60);
                var tmp = (int)(val64 / 60);
                var mins = tmp % 60;
                tmp = tmp / 60;
                var hrs = tmp % 24;
                tmp = tmp / 24;

                TimeSpan tspan = new TimeSpan(tmp, hrs, mins, secs, msec);
                var dt = new DateTime(1970, 1, 1) + tspan;
                float fsecmsec = secs + msec / 1000.0f;

                // The format string supplies the date and time up to the minute; seconds plus
                // fraction are then appended as a float. The example above yields
                // "DT#1970-01-02-01:01:1.5".
                return dt.ToString("\'DT#\'yyyy\'-\'MM\'-\'dd\'-\'HH\':\'mm\':\'") + fsecmsec.ToString();
            }
            else if (_type == "DATE")
            {
                // Only bytes 0-7 affect the result, and the date-only format drops the time of
                // day, so 90061 s gives "D#1970-01-02".
                UInt64 val64 = BitConverter.ToUInt64(data, 0);
                UInt64 ns64 = BitConverter.ToUInt64(data, 8);

                var secs = (int)(val64 % 60);
                var tmp = (int)(val64 / 60);
                var mins = tmp % 60;
                tmp = tmp / 60;
                var hrs = tmp % 24;
                tmp = tmp / 24;

                TimeSpan tspan = new TimeSpan(tmp, hrs, mins, secs, 0);
                var dt = new DateTime(1970, 1, 1) + tspan;

                return dt.ToString("\'D#\'yyyy\'-\'MM\'-\'dd");
            }
            else if (_type == "TIME")
            {
                UInt64 val64 = BitConverter.ToUInt64(data, 0);
                UInt64 ns64 = BitConverter.ToUInt64(data, 8);

                // Whole days stay a plain count rather than being added to a date. Example: 90061
                // s with 250000000 ns gives "T#1d1h1m1s250ms".
                var msec = (int)(ns64 / 1000000);
                var secs = (int)(val64 % 60);
                var hrs = (int)(val64 / 60);
                var mins = hrs % 60;
                hrs = hrs / 60;
                var days = hrs / 24;
                hrs = hrs % 24;

                return string.Format("T#{0}d{1}h{2}m{3}s{4}ms", days, hrs, mins, secs, msec);
            }
            else if (_type == "TOD")
            {
                UInt64 val64 = BitConverter.ToUInt64(data, 0);
                UInt64 ns64 = BitConverter.ToUInt64(data, 8);

                // Adding 500000 before dividing rounds the nanoseconds to the nearest millisecond:
                // 1500000 ns gives 2 ms and 1499999 ns gives 1 ms.
                var msec = (int)((ns64 + 500000) / 1000000);
                var secs = (int)(val64 % 60);
                var hrs = (int)(val64 / 60);
                var mins = hrs % 60;
                hrs = hrs / 60;
                // Hours are taken modulo 24, so any whole days in the count are ignored.
                hrs = hrs % 24;

                TimeSpan tspan = new TimeSpan(0, hrs, mins, secs, msec);
                var dt = new DateTime(1970, 1, 1) + tspan;
                float fsecmsec = secs + msec / 1000.0f;
                string fsecStr = fsecmsec.ToString();
                // Seconds below 10 get one leading zero, so 5 s and 250 ms gives "05.25".
                if (fsecmsec < 10.0f)
                    fsecStr = "0" + fsecStr;

                return dt.ToString("\'TOD#\'HH\':\'mm\':\'")+ fsecStr;
            }
            else if (_type == "STRING")
            {
                // The first byte holds the byte count and that many bytes follow, decoded with
                // Encoding.Default. A count larger than the rest of the buffer makes Array.Copy
                // throw.
                byte[] strdata = new byte[data[0]];
                Array.Copy(data, 1, strdata, 0, strdata.Length);
                return Encoding.Default.GetString(strdata);
            }
            else
                return "not implemented";
        }

        // convert from strings to variable binary format
        public byte[] GetBytes(string type, string data)
        {
            string _type = normalizeType(type);

            if (_type == "BOOL")
            {
                byte[] x = new byte[1];
                // Only the exact text "0" gives 0; any other text, including "FALSE", is stored as
                // 1.
                if (data == "0")
                    x[0] = 0;
                else
                    x[0] = 1;
                return x;
            }
            else if (_type == "BYTE")
            {
                byte[] x = new byte[1];
                int radix = 10;
                int start = 0;
                // A leading "16#" switches to base 16 and is skipped, so "16#FF" and "255" both
                // give 255.
                if (data.IndexOf("16#")==0)
                {
                    radix = 16;
                    start = 3;
                }
                x[0] = (byte)Convert.ToUInt16(data.Substring(start),radix);
                return x;
            }
            else if (_type == "WORD")
            {
                int radix = 10;
                int start = 0;
                if (data.IndexOf("16#") == 0)
                {
                    radix = 16;
                    start = 3;
                }
                // Uses the same optional "16#" prefix as BYTE. Convert throws on digits invalid
                // for the radix or on values out of range.
                ushort x = Convert.ToUInt16(data.Substring(start), radix);
                return BitConverter.GetBytes(x);
            }
            else if (_type == "DWORD")
            {
                int radix = 10;
                int start = 0;
                if (data.IndexOf("16#") == 0)
                {
                    radix = 16;
                    start = 3;
                }
                uint x = Convert.ToUInt32(data.Substring(start), radix);
                return BitConverter.GetBytes(x);
            }
            else if (_type == "LWORD")
            {
                int radix = 10;
                int start = 0;
                if (data.IndexOf("16#") == 0)
                {
                    radix = 16;
                    start = 3;
                }
                ulong x = Convert.ToUInt64(data.Substring(start), radix);
                return BitConverter.GetBytes(x);
            }
            else if (_type == "SINT")
            {
                byte[] x = new byte[1];
                // The text is parsed as a 16-bit value and cast to byte, so "-1" becomes 0xFF,
                // which GetString reads back as -1.
                x[0] = (byte)Int16.Parse(data);
                return x;
            }
            else if (_type == "INT")
            {
                short x = Int16.Parse(data);
                return BitConverter.GetBytes(x);
            }
            else if (_type == "DINT")
            {
                int x = Int32.Parse(data);
                return BitConverter.GetBytes(x);
            }
            else if (_type == "LINT")
            {
                Int64 x = Int64.Parse(data);
                return BitConverter.GetBytes(x);
            }
            else if (_type == "USINT")
            {
                byte[] x = new byte[1];
                x[0] = (byte)UInt16.Parse(data);
                return x;
            }
            else if (_type == "UINT")
            {
                UInt16 x = UInt16.Parse(data);
                return BitConverter.GetBytes(x);
            }
            else if (_type == "UDINT")
            {
                UInt32 x = UInt32.Parse(data);
                return BitConverter.GetBytes(x);
            }
            else if (_type == "ULINT")
            {
                UInt64 x = UInt64.Parse(data);
                return BitConverter.GetBytes(x);
            }
            else if (_type == "REAL")
            {
                // Parsing uses the current culture, like the formatting in GetString.
                Single x = Single.Parse(data);
                return BitConverter.GetBytes(x);
            }
            else if (_type == "LREAL")
            {
                Double x = Double.Parse(data);
                return BitConverter.GetBytes(x);
            }
            else if (_type == "DT")
            {
                string errmsg = "invalid DT format";
                // Expects "DT#yyyy-MM-dd-HH:mm:ss" at fixed positions, optionally followed by "."
                // and a fraction. Shorter text or a wrong separator is rejected before any number
                // is parsed.
                if (data.Length < 22 || data.Substring(0, 3) != "DT#" ||
                    data[7] != '-' || data[10] != '-' ||
                    data[13] != '-' || data[16] != ':' || data[19] != ':')
                {
                    throw new ArgumentException(errmsg);
                }

                int year, month, dayOfMonth, hours, minutes, seconds, mseconds;

                year = UInt16.Parse(data.Substring(3, 4));
                month = UInt16.Parse(data.Substring(8, 2));
                dayOfMonth = UInt16.Parse(data.Substring(11, 2));
                hours = UInt16.Parse(data.Substring(14, 2));
                minutes = UInt16.Parse(data.Substring(17, 2));
                seconds = UInt16.Parse(data.Substring(20, 2));
                mseconds = 0;
                if (data.Length > 22)
                {
                    if (data[22] != '.')
                    {
                        throw new ArgumentException(errmsg);
                    }
                    // Padding with "000" and taking three digits reads the fraction as
                    // milliseconds: ".5" gives 500 and ".123456" gives 123.
                    string subdata = data.Substring(23) + "000";
                    mseconds = UInt16.Parse(subdata.Substring(0, 3));
                }

                var epoch = new DateTime(1970, 1, 1);
                // The DateTime constructor throws ArgumentOutOfRangeException for an impossible
                // date such as month 13.
                var dtepoch = new DateTime(year, month, dayOfMonth, hours, minutes, seconds);
                var tsepoch = dtepoch - epoch;
                // Whole seconds since 1970-01-01 go to bytes 0-7, and the milliseconds, as
                // nanoseconds, go to bytes 8-15, the layout GetString reads.
                ulong v64 = (ulong)tsepoch.TotalSeconds;
                byte[] x = new byte[16];
                BitConverter.GetBytes(v64).CopyTo(x, 0);
                v64 = (ulong)mseconds * 1000000;
                BitConverter.GetBytes(v64).CopyTo(x, 8);
                return x;
            }
            else if (_type == "DATE")
            {
                string errmsg = "invalid DATE format";
                // Requires exactly "D#yyyy-MM-dd", twelve characters.
                if (data.Length != 12 || data.Substring(0, 2) != "D#" ||
                    data[6] != '-' || data[9] != '-')
                {
                    throw new ArgumentException(errmsg);
                }

                int year, month, dayOfMonth;

                year = UInt16.Parse(data.Substring(2, 4));
                month = UInt16.Parse(data.Substring(7, 2));
                dayOfMonth = UInt16.Parse(data.Substring(10, 2));

                var epoch = new DateTime(1970, 1, 1);
                var dtepoch = new DateTime(year, month, dayOfMonth);
                var tsepoch = dtepoch - epoch;
                ulong v64 = (ulong)tsepoch.TotalSeconds;
                // Bytes 8-15 stay zero, since a date has no sub-second part.
                byte[] x = new byte[16];
                BitConverter.GetBytes(v64).CopyTo(x, 0);
                return x;
            }
            else if (_type == "TIME")
            {
                string errmsg = "invalid TIME format";
                // Units are searched in the order d, h, m, s, ms, each after the previous match.
                // Any unit may be missing; the m and s of "ms" are not taken for minutes or seconds.
                // Example: "T#0d0h1m30s0ms" gives 90 s.
                if (data.Length < 13 || data.Substring(0, 2) != "T#")
                {
                    throw new ArgumentException(errmsg);
                }

                int days = 0, hours = 0, mins = 0, secs = 0, ms = 0;
                int start = 2;
                int pos = data.IndexOf("d", start);
                if (pos >= 0)
                {
                    days = UInt16.Parse(data.Substring(start, pos - start));
                    start = pos + 1;
                }
                pos = data.IndexOf("h", start);
                if (pos >= 0)
                {
                    hours = UInt16.Parse(data.Substring(start, pos - start));
                    start = pos + 1;
                }
                pos = data.IndexOf("m", start);
                if (pos >= 0 && pos != data.IndexOf("ms", start))
                {
                    mins = UInt16.Parse(data.Substring(start, pos - start));
                    start = pos + 1;
                }
                pos = data.IndexOf("s", start);
                if (pos >= 0 && pos != data.IndexOf("ms", start) + 1)
                {
                    secs = UInt16.Parse(data.Substring(start, pos - start));
                    start = pos + 1;
                }
                pos = data.IndexOf("ms", start);
                if (pos >= 0)
                {
                    ms = UInt16.Parse(data.Substring(start, pos - start));
                    start = pos + 1;
                }

                // Milliseconds are kept out of the TimeSpan and stored separately as nanoseconds.
                // Example: "T#0d0h0m1s500ms" stores 1 s in bytes 0-7 and 500000000 ns in bytes
                // 8-15.
                TimeSpan tspan = new TimeSpan(days, hours, mins, secs);
                ulong v64 = (ulong)tspan.TotalSeconds;
                byte[] x = new byte[16];
                BitConverter.GetBytes(v64).CopyTo(x, 0);
                v64 = (ulong)ms*1000000;
                BitConverter.GetBytes(v64).CopyTo(x, 8);
                return x;
            }
            else if (_type == "TOD")
            {
                string errmsg = "invalid TOD format";
                // Expects "TOD#HH:mm:ss" with an optional "." fraction, read as milliseconds the
                // same way as DT.
                if (data.Length < 12 || data.Substring(0, 4) != "TOD#" ||
                    data[6] != ':' || data[9] != ':')
                {
                    throw new ArgumentException(errmsg);
                }

                int hours, minutes, seconds, mseconds;

                hours = UInt16.Parse(data.Substring(4, 2));
                minutes = UInt16.Parse(data.Substring(7, 2));
                seconds = UInt16.Parse(data.Substring(10, 2));
                mseconds = 0;
                if (data.Length > 12)
                {
                    if (data[12] != '.')
                    {
                        throw new ArgumentException(errmsg);
                    }
                    string subdata = data.Substring(13) + "000";
                    mseconds = UInt16.Parse(subdata.Substring(0, 3));
                }

                var epoch = new DateTime(1970, 1, 1);
                // Building the time on 1970-01-01 and subtracting that same day leaves the seconds
                // since midnight. Hours above 23 make the constructor throw.
                var dtepoch = new DateTime(1970, 1, 1, hours, minutes, seconds);
                var tsepoch = dtepoch - epoch;
                ulong v64 = (ulong)tsepoch.TotalSeconds;
                byte[] x = new byte[16];
                BitConverter.GetBytes(v64).CopyTo(x, 0);
                v64 = (ulong)mseconds * 1000000;
                BitConverter.GetBytes(v64).CopyTo(x, 8);
                return x;
            }
            else if (_type == "STRING")
            {
                // The encoded length must fit the single count byte. Example: "AB" gives {2, 'A', 'B'}.
                byte[] text = Encoding.Default.GetBytes(data);
                if (text.Length > 126)
                {
                    throw new ArgumentException("string too long");
                }
                byte[] x = new byte[text.Length+1];
                x[0] = (byte)text.Length;
                text.CopyTo(x, 1);
                return x;
            }
            else
                return new byte[0];
        }
    }
}
