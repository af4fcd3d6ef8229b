/*
 * Unit tests for the small parsing types: CaltetiaComm's line reader on empty reads,
 * CaltetiaItemUnit's item, unit code and linear transform, CaltetiaFloat's mantissa and exponent,
 * and CaltetiaAgent's settings string.
 */
using CaltetiaCtrls;
using Xunit;

namespace Tests
{
    public class CaltetiaUnitTests
    {
        [Fact]
        public void CommEmptyReadAfterSplitLineEndingWaitsForNextByte()
        {
            // Built with null; only the read buffer methods run, and the test passes when none of
            // them throws.
            var comm = new CaltetiaComm(null);
            comm.InitReadBuffer();
            var cr = new byte[] { (byte)'a', 0x0D };
            // The line ends with a lone CR, so the reader is left waiting for the next byte; the
            // zero-length reads that follow must return without failing.
            comm.RecvLineData(cr, 2);
            comm.RecvLineData(new byte[0], 0);
            comm.RecvAdditionalByte(cr, 2);
            comm.RecvAdditionalByte(new byte[0], 0);
        }

        [Fact]
        public void ItemUnitReadsUnitNameOrHexCode()
        {
            Assert.Equal(0x0AA0u, new CaltetiaItemUnit("HR,bpm").Unit);
            Assert.Equal(0x0F20u, new CaltetiaItemUnit("ABP:mmHg").Unit);
            // A 0x hex number is taken as the unit code as it stands; a bad hex number or an
            // unknown unit name gives 0, and no unit part gives 0x200.
            Assert.Equal(0x0F20u, new CaltetiaItemUnit("ABP,0x0F20").Unit);
            Assert.Equal(0x200u, new CaltetiaItemUnit("SpO2").Unit);
            Assert.Equal(0u, new CaltetiaItemUnit("X,0xZZ").Unit);
            Assert.Equal(0u, new CaltetiaItemUnit("X,furlong").Unit);
            // The item name is trimmed of surrounding spaces.
            Assert.Equal("ABP", new CaltetiaItemUnit(" ABP ,mmHg").Item);
        }

        [Fact]
        public void ItemUnitLinearTransform()
        {
            var u = new CaltetiaItemUnit("T,ﾟC,LI|2|0.50");
            // LI|2|0.50: 3.14 × 2 = 6.28, plus 0.50 gives 6.78; the string overload parses first,
            // and unreadable text gives 0.
            Assert.Equal(6.78, u.Trans(3.14));
            Assert.Equal(6.78, u.Trans("3.14"));
            Assert.Equal(0.0, u.Trans("n/a"));
            // Without b there is no rounding; a zero or unreadable a turns the transform off.
            Assert.Equal(0.1 * 1.5, new CaltetiaItemUnit("X,,LI|0.1").Trans(1.5));
            // An a of 0 and the unknown kind XX both leave 3.0 unchanged.
            Assert.Equal(3.0, new CaltetiaItemUnit("X,,LI|0|5").Trans(3.0));
            Assert.Equal(3.0, new CaltetiaItemUnit("X,,XX|2|5").Trans(3.0));
        }

        [Fact]
        public void FloatKeepsMantissaAndExponent()
        {
            void Check(CaltetiaFloat f, int m, int e) { Assert.Equal(m, f.Mantissa); Assert.Equal(e, f.Exponent); }
            // 36.5 becomes 365 × 10^-1; a string keeps its trailing zeros, so "36.50" becomes 3650
            // × 10^-2, and "abc" becomes 0 and 0.
            Check(new CaltetiaFloat(36.5), 365, -1);
            Check(new CaltetiaFloat(120.0), 120, 0);
            Check(new CaltetiaFloat(0.0), 0, 0);
            Check(new CaltetiaFloat("36.50"), 3650, -2);
            Check(new CaltetiaFloat(" -1.5 "), -15, -1);
            Check(new CaltetiaFloat("42"), 42, 0);
            Check(new CaltetiaFloat("abc"), 0, 0);
            // 365 × 10^-1 is compared to 10 decimal places because the product is a double.
            Assert.Equal(36.5, new CaltetiaFloat(365, -1).Value, 10);
        }

        [Fact]
        public void AgentParsesCodeNameUnitAndConcentration()
        {
            // Input is code?name followed by two numbers, a unit and a last number; mg/kg/h gives
            // unit 0x0DB2 with factor 1, and AgentParam rebuilds the string with the two numbers
            // blank and BP before the unit.
            var a = new CaltetiaAgent("P01?プロポフォール,500,50,mg/kg/h,0.1");
            Assert.Equal("P01", a.AgentCode);
            Assert.Equal("プロポフォール", a.AgentName);
            Assert.Equal(0x0DB2u, a.AgentUnitCode);
            Assert.Equal(1.0, a.AgentFactor);
            Assert.Equal(1000.0, a.AgentConcentration);
            Assert.Equal("P01?プロポフォール,,,BP,mg/kg/h,0.1", a.AgentParam);

            // Without a ? there is no code; μg/kg/min gives 0x0D93 with factor 1000.
            var r = new CaltetiaAgent("レミフェンタニル,2,20,μg/kg/min");
            Assert.Null(r.AgentCode);
            Assert.Equal("レミフェンタニル", r.AgentName);
            Assert.Equal(0x0D93u, r.AgentUnitCode);
            Assert.Equal(1000.0, r.AgentFactor);
            Assert.Equal(10.0, r.AgentConcentration);

            // mg/hr is recognised and mg/day is not, giving 0.
            Assert.Equal(0x0D32u, new CaltetiaAgent("X,1,1,mg/hr").AgentUnitCode);
            Assert.Equal(0u, new CaltetiaAgent("X,1,1,mg/day").AgentUnitCode);
            // An unreadable dose and a zero volume give 0 for dose and concentration, not an
            // infinite value; no unit leaves the factor at 1.
            var z = new CaltetiaAgent("X,abc,0");
            Assert.Equal(0.0, z.AgentDose);
            Assert.Equal(0.0, z.AgentConcentration);
            Assert.Equal(1.0, z.AgentFactor);
        }
    }
}
