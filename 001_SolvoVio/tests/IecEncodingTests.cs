/*
 * Checks IecEncoding, which turns typed text values into bytes and back. Values must round-trip,
 * malformed date and time literals must throw ArgumentException, and STRING length is bounded by
 * its count byte.
 */
using System;
using Welsarel.Studio.Axes;
using Xunit;

namespace SolvoVio.Tests
{
    public class IecEncodingTests
    {
        private readonly IecEncoding iec = new IecEncoding();

        [Theory]
        [InlineData("BOOL", "1", "1")]
        [InlineData("BYTE", "16#A5", "16#A5")]
        [InlineData("WORD", "300", "16#12C")]
        [InlineData("LWORD", "16#1122334455", "16#1122334455")]
        [InlineData("SINT", "-1", "-1")]
        [InlineData("*DINT", "-70000", "-70000")]
        [InlineData("ULINT", "18446744073709551615", "18446744073709551615")]
        [InlineData("LREAL", "2.5", "2.5")]
        [InlineData("DT", "DT#2023-05-17-08:30:15.25", "DT#2023-05-17-08:30:15.25")]
        [InlineData("DATE", "D#2023-05-17", "D#2023-05-17")]
        [InlineData("TIME", "T#1d1h1m1s250ms", "T#1d1h1m1s250ms")]
        [InlineData("TIME", "T#0d0h30s500ms", "T#0d0h0m30s500ms")]
        [InlineData("TIME", "T#0d0h1m500ms", "T#0d0h1m0s500ms")]
        [InlineData("TOD", "TOD#01:02:03.5", "TOD#01:02:03.5")]
        [InlineData("STRING(80)", "Axis 1", "Axis 1")]
        [InlineData("STRING", "軸1 停止", "軸1 停止")]
        public void ValuesRoundTripThroughTheirBinaryForm(string type, string text, string shown)
        {
            // The third column is the text read back, which can differ from the input. WORD 300
            // returns in hex as 16#12C, and a TIME missing a field gets a 0 inserted:
            // T#0d0h30s500ms returns as T#0d0h0m30s500ms.
            Assert.Equal(shown, iec.GetString(type, iec.GetBytes(type, text)));
        }

        /// <summary>
        /// Each case breaks one rule of the format: slashes in a date, a comma before a fraction, a
        /// one-digit month, a missing T# prefix, or dashes in a time of day.
        /// </summary>
        [Theory]
        [InlineData("DT", "DT#2023/05/17-08:30:05")]
        [InlineData("DT", "DT#2023-05-17-08:30:05,5")]
        [InlineData("DATE", "D#2023-5-17")]
        [InlineData("TIME", "1d1h1m1s0ms")]
        [InlineData("TOD", "TOD#01-02-03")]
        [InlineData("TOD", "TOD#01:02:03,5")]
        public void MalformedTimesAreRefused(string type, string text)
        {
            Assert.Throws<ArgumentException>(() => iec.GetBytes(type, text));
        }

        [Fact]
        public void StringsLongerThanTheCountByteAllowsAreRefused()
        {
            // STRING is written as a count byte followed by the characters, so "AB" becomes 2,
            // 'A', 'B'. A 127-character string is refused.
            Assert.Equal(new byte[] { 2, (byte)'A', (byte)'B' }, iec.GetBytes("STRING", "AB"));
            Assert.Throws<ArgumentException>(() => iec.GetBytes("STRING", new string('x', 127)));
        }
    }
}
