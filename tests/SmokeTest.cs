using Xunit;
namespace Dranetia.Phoenix.UI.Tucson.Tests
{
    public class SmokeTest
    {
        [Fact]
        public void Runs() { TestEnvironment.Ensure(); Assert.True(true); }
    }
}
