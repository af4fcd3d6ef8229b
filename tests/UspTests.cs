/*
 * Tests the usp helpers: Cal's conversion of big-endian byte fields and fixed-position digit
 * strings into scaled numbers, and its lookup of names in |-separated lists. It also covers
 * PumpInfo's conversion between flow and weight-based dose rates, and AgentSequence's parsing of a
 * dose sequence and its flow calculation.
 */
using CaltetiaCtrls;
using usp;
using Xunit;

namespace Tests
{
    public class UspTests
    {
        [Fact]
        public void CalConvertsPumpFields()
        {
            // Bytes are read big-endian and scaled: 0x0102 = 258, × 0.1 = 25.8; 0x01000000 =
            // 16777216, × 0.01 = 167772.16.
            Assert.Equal(25.8, Cal.Bin2Dbl(0.1, 0x01, 0x02), 9);
            Assert.Equal(167772.16, Cal.Bin2Dbl(0.01, 0x01, 0x00, 0x00, 0x00), 9);
            // 0x04D2 = 1234, × 0.01 gives "12.34"; the text has as many decimals as the scale, so
            // a scale of 1.0 gives "258".
            Assert.Equal("12.34", Cal.Bin2DblStr(0.01, 0x04, 0xD2));
            Assert.Equal("258", Cal.Bin2DblStr(1.0, 0x01, 0x02));
            // CSP-120 monitor reply: flow 8 digits at 20, × 0.0001
            var moni = "<000312345678100000000025000000012345";
            // The eight digits from index 20 are "00025000" = 25000, and × 0.0001 gives "2.5000".
            Assert.Equal("2.5000", Cal.Str2DblStr(0.0001, moni, 20, 8));
            // A sign in the field ("-12" at index 5) or a field that runs past the end of the
            // string gives 0.
            Assert.Equal(0.0, Cal.Str2Dbl(0.1, "<0003-12", 5, 3));
            Assert.Equal(0.0, Cal.Str2Dbl(0.1, "<00", 1, 5));
        }

        [Fact]
        public void CalNamesCharsNumbersAndBits()
        {
            // The character is read as a base-36 index into the list: '2' picks the third name and
            // 'A' is 10; an empty name or an index past the list returns the character itself.
            Assert.Equal("c", Cal.Char2Str('2', "a|b|c"));
            Assert.Equal("k", Cal.Char2Str('A', "0|1|2|3|4|5|6|7|8|9|k"));
            Assert.Equal("1", Cal.Char2Str('1', "a||c"));
            Assert.Equal("9", Cal.Char2Str('9', "a|b"));
            Assert.Equal("c", 2.Num2Str("a|b|c"));
            Assert.Equal("5", Cal.Num2Str(5, "a|b"));
            // Bit2Str joins the names of the set bits from bit 0: 0b1101 sets bits 0, 2 and 3, bit
            // 2 has an empty name, so the result is "a, d"; no set bits gives "".
            Assert.Equal("a, d", 0b1101.Bit2Str("a|b||d"));
            Assert.Equal("", Cal.Bit2Str(0, "a|b"));
            Assert.Equal("テルモ", Cal.ConvBin2Char(new byte[] { 0x41, 0x83, 0x65, 0x83, 0x8B, 0x83, 0x82, 0x20, 0x00, 0x00 }, 1, 9));
            // Each character becomes two uppercase hex digits of its code: 'K' is 4B.
            Assert.Equal("4B45593132", Cal.Str2HexAsc("KEY12"));
        }

        [Fact]
        public void PumpInfoConvertsFlowAndDoseRates()
        {
            // 500 mg / 50 mL = 10 mg/mL, 50 kg: 15 mL/h = 3 mg/kg/hr = 50 μg/kg/min
            var pi = new PumpInfo { AgentDose = 500, AgentVolume = 50 };
            pi.SetBodyWeight(50);
            pi.CalcFromFlow(15);
            Assert.Equal(3.0, pi.MgPkgPhr, 9);
            Assert.Equal(50.0, pi.MigPkgPmin, 9);
            // 25 μg/kg/min is half of 50, so the flow halves to 7.5 mL/h and the rate to 1.5
            // mg/kg/hr.
            pi.CalcFromMigPkgPmin(25);
            Assert.Equal(7.5, pi.CFlow, 9);
            Assert.Equal(1.5, pi.MgPkgPhr, 9);
            // 6 mg/kg/hr × 50 kg = 300 mg/h, ÷ 10 mg/mL = 30 mL/h, which is 100 μg/kg/min.
            pi.CalcFromMgPkgPhr(6);
            Assert.Equal(30.0, pi.CFlow, 9);
            Assert.Equal(100.0, pi.MigPkgPmin, 9);
            pi.SetBodyWeight(100);
            // Recalculated from the stored flow: 30 mL/h × 10 mg/mL ÷ 100 kg = 3 mg/kg/hr.
            pi.RecalcFromFlow();
            Assert.Equal(3.0, pi.MgPkgPhr, 9);
            // no weight or no volume gives 0
            pi.SetBodyWeight(0);
            pi.CalcFromFlow(15);
            Assert.Equal(0.0, pi.MgPkgPhr);
            pi.CalcFromMgPkgPhr(3);
            Assert.Equal(0.0, pi.CFlow);
            pi = new PumpInfo { AgentDose = 500 };
            pi.SetBodyWeight(50);
            pi.CalcFromFlow(15);
            Assert.Equal(0.0, pi.MigPkgPmin);
        }

        [Fact]
        public void AgentSequenceParsesAndCalculatesFlows()
        {
            // The fields are name, agent, unit, then dose:time pairs.
            var seq = new AgentSequence("導入,ﾌﾟﾛﾎﾟﾌｫｰﾙ,μg/kg/min,10:300,5:0");
            Assert.Equal("導入", seq.ToString());
            Assert.Equal("ﾌﾟﾛﾎﾟﾌｫｰﾙ", seq.AgentName);
            Assert.Equal("μg/kg/min", seq.AgentUnitName);
            Assert.Equal(new[] { 10.0, 5.0 }, seq.SeqDose.ConvertAll(d => d.Dose));
            Assert.Equal(new[] { 300, 0 }, seq.SeqDose.ConvertAll(d => d.ReqTime));
            // μg/kg/min: 0.06 × 50 kg × 50 mL / 500 mg = 0.3 mL/h per unit
            var agent = new CaltetiaAgent("0106?ﾌﾟﾛﾎﾟﾌｫｰﾙ,500,50,μg/kg/min,0.1");
            // 10 μg/kg/min × 0.3 mL/h per unit = 3.0 mL/h.
            seq.CalcSeqFlow(agent, 50);
            Assert.Equal(3.0, seq.SeqDose[0].Flow, 9);
            // The flow follows the agent's unit, not the sequence's: with mg/kg/hr, 5 × 50 kg × 50
            // mL / 500 mg = 25 mL/h.
            agent.AgentUnitName = "mg/kg/hr";
            seq.CalcSeqFlow(agent, 50);
            Assert.Equal(25.0, seq.SeqDose[1].Flow, 9);

            var manual = new AgentSequence("手動,,,2:60");
            // Empty agent and unit fields give null, while the dose pairs are still read.
            Assert.Null(manual.AgentName);
            Assert.Null(manual.AgentUnitName);
            Assert.Equal(60, manual.SeqDose[0].ReqTime);
        }
    }
}
