using CaltetiaCtrls;
using Xunit;

namespace Tests
{
    public class ConstTests
    {
        [Fact]
        public void Num36CharGivesDigitOrWildValue()
        {
            Assert.Equal('A', Const.Num36Char(10));
            Assert.Equal('*', Const.Num36Char(36, wildValue: '*'));
        }
    }
}
