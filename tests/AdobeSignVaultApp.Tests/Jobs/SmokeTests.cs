using AdobeSignVaultApp.Tests.Support;
using Xunit;

namespace AdobeSignVaultApp.Tests.Jobs
{
    public class SmokeTests : HostTest
    {
        [Fact]
        public void SignsInAndRegistersTheWebhook()
        {
            SignIn();
            Assert.Contains("is now  registered", Run("dashboard"));
        }
    }
}
