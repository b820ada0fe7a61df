/*
 * Checks the static helpers of Utils, imported with using static, by their returned values. They
 * cover number and hex parsing, string slicing, tolerant float comparison, the angle constants and
 * the log tag.
 */
using AuroraDeviceCommon.Utils;
using System;
using Xunit;
using static AuroraDeviceCommon.Utils.Utils;

namespace AuroraDeviceCommon.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void NumericAndHexChecksAndParsing()
        {
            string[] numbers = { "12.5", "-3", "+.5", "7" };
            // A sign and a leading dot count as numeric, but an exponent, a trailing dot, letters
            // and empty input do not.
            string[] notNumbers = { "1e3", "12.", "abc", "" };
            string hex = "1aF", notHex = "1g";

            Assert.All(numbers, s => Assert.True(IsNumeric(ref s)));
            Assert.All(notNumbers, s => Assert.False(IsNumeric(ref s)));
            Assert.True(IsNumeric(ref hex, true));
            Assert.False(IsNumeric(ref notHex, true));

            // FFFF taken as 16 bits is -1.
            Assert.Equal(-1, Hex2short("FFFF"));
            Assert.Equal(0x1AF, Hex2Int("1aF"));
            Assert.Equal(255, Hex2Int("ff", out bool ok));
            Assert.True(ok);
            // For bad hex the out overload gives 0 and false, where the plain overload throws
            // FormatException.
            Assert.Equal(0, Hex2Int("zz", out ok));
            Assert.False(ok);
            Assert.Throws<FormatException>(() => Hex2Int("zz"));
        }

        [Fact]
        public void LeftRightEqualityAndLogTag()
        {
            Assert.Equal("ab", StrLeft("abcdef", 2));
            Assert.Equal("ef", StrRight("abcdef", 2));
            // Null input, or input shorter than the count, yields an empty string.
            Assert.Equal("", StrLeft(null, 2));
            Assert.Equal("", StrRight("", 2));

            Assert.True(IsEqual(1.0f, 1.000001f));
            Assert.False(IsEqual(1.0f, 1.0001f));
            // A third argument of 2 lets a difference of 0.001 count as equal, while the default
            // does not accept even 1e-12.
            Assert.True(IsEqual(1.0, 1.001, 2));
            Assert.False(IsEqual(1.0, 1.0 + 1e-12));
            Assert.True(IsEqual(180.0, Math.PI * R2D));
            Assert.True(IsEqual(Math.PI, 180.0 * D2R));
            Assert.True(Bit.On && !Bit.Off);

            // The tag appends the calling method's name and a number in parentheses.
            Assert.Matches(@"^done \(LeftRightEqualityAndLogTag:\d+\)$", WriteLogTag("done"));
        }
    }
}
