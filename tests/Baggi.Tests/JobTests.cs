using Xunit;

namespace Baggi.Tests
{
    public class JobTests
    {
        [Fact]
        public void Smoke()
        {
            using var g = new GameRun();
            string o = g.Play("", "give HelmetLeather", "show", "console baggi_release", "call Describe");
            Assert.Contains("PeldeBex Baggi 1.0.0 loaded. Slots on, locks on, Place stacks skips locked items yes.", o);
            Assert.Contains("row 0: HelmetLeather |", o);
        }
    }
}
