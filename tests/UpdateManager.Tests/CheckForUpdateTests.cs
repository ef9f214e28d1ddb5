using Xunit;

namespace UpdateManager.Tests
{
    public class CheckForUpdateTests
    {
        [Fact]
        public void ServiceThatCannotBeReachedGivesServerError()
        {
            TestService.PointServiceAt(TestService.FreePort());
            using (var updater = new Updater())
            {
                UpdateResponse response = updater.CheckForUpdate("1.0.0");

                Assert.Equal(UpdateResponse.status.SERVER_ERROR, response.Status);
                Assert.False(response.IsUpdateAvailable);
            }
        }
    }
}
