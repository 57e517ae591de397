using Xunit;
using static MacKeyMouseSimulator;

namespace PlatformAbstraction.Mac.Tests
{
    public class ScreenInfoTests
    {
        [Fact]
        public void CalculateDistance_IsTheStraightLineBetweenThePoints()
        {
            // A 3-4-5 right triangle: sqrt(3*3 + 4*4) = 5.
            Assert.Equal(5, MacScreenInfoHelper.CalculateDistance(new CGPoint { X = 0, Y = 0 }, new CGPoint { X = 3, Y = 4 }));
        }
    }
}
