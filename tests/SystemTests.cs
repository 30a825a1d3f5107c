using RENVABEX.Premium.System;
using Xunit;

// The libraries keep static state, as the board does, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENVABEX.Tests
{
    public class SystemTests
    {
        [Fact]
        public void MathExComputesOnTheFirmware()
        {
            Assert.Equal(1.4142135623730951, MathEx.Sqrt(2));
            Assert.Equal(1.0, MathEx.Sin(MathEx.PI / 2), 12);
            Assert.Equal(MathEx.E, MathEx.Exp(1), 12);
            Assert.Equal(-3.0, MathEx.Floor(-2.5));
            Assert.Equal(0.7853981633974483, MathEx.Atan2(1, 1), 12);
        }
    }
}
