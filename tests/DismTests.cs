using Util;
using Xunit;

namespace Tests
{
    public class DismTests
    {
        [Fact]
        public void RunDismCommandRejectsNameOutsideLettersDigitsHyphensAndDots()
        {
            Dism.RunDismCommand("a&b", out string errorMessage);
            Assert.Equal("Error: invalid feature name", errorMessage);
        }
    }
}
