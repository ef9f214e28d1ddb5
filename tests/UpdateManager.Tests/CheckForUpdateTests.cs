/*
 * Tests Updater.CheckForUpdate against a local UpdateService started on a free port, with
 * TestService rewriting the config's service url to reach it. Each test reads the parsed response
 * and checks how each service answer maps to a status. The temp file stands in as the package;
 * only its name and size come back in the response. xUnit builds a new instance for each test, so
 * each test gets its own file, and Dispose deletes it.
 */
using System;
using System.IO;
using Xunit;

namespace UpdateManager.Tests
{
    public class CheckForUpdateTests : IDisposable
    {
        private readonly string zipPath = Path.GetTempFileName();

        public CheckForUpdateTests()
        {
            // GetTempFileName leaves an empty file; writing 11 bytes gives the size check at 263 a
            // non-zero length to compare.
            File.WriteAllText(zipPath, "any package");
        }

        public void Dispose()
        {
            File.Delete(zipPath);
        }

        [Fact]
        public void AvailableUpdateIsReadAndKept()
        {
            using (TestService.Start(TestService.Id, zipPath))
            using (var updater = new Updater())
            {
                // 1.0.0 is older than TestService.Version 1.2.0, so the service answers status
                // 200, which maps to UPDATE_AVAILABLE.
                UpdateResponse response = updater.CheckForUpdate("1.0.0");

                Assert.Equal(UpdateResponse.status.UPDATE_AVAILABLE, response.Status);
                Assert.True(response.IsUpdateAvailable);
                Assert.Equal(TestService.Version, response.UpdateVersion);
                Assert.Equal(new FileInfo(zipPath).Length, response.UpdateSize);
                Assert.EndsWith("/files/" + Path.GetFileName(zipPath), response.UpdateUrl);
                Assert.Equal("http://localhost/readme.txt", response.UpdateReadmeUrl);
                Assert.Equal("Please update", response.UpdateAlert);
                // Same checks that the updater keeps this very object, which DownloadTests later
                // edit through updater.UpdateResponse.
                Assert.Same(response, updater.UpdateResponse);
            }
        }

        /// <summary>
        /// 1.2.0 equals the served version, giving 300. An unparsable version gives 400. A
        /// different service id gives 404. The service checks the version before the id, so a bad
        /// version with a wrong id would still be 400.
        /// </summary>
        [Theory]
        [InlineData("1.2.0", TestService.Id, UpdateResponse.status.UPDATE_NOT_REQUIRED)]
        [InlineData("not-a-version", TestService.Id, UpdateResponse.status.BAD_REQUEST_PARAM)]
        [InlineData("1.0.0", "another id", UpdateResponse.status.UPDATER_NOT_FOUND)]
        public void OtherAnswersMapToTheirStatus(string version, string serviceId, UpdateResponse.status expected)
        {
            using (TestService.Start(serviceId, zipPath))
            using (var updater = new Updater())
            {
                UpdateResponse response = updater.CheckForUpdate(version);

                Assert.Equal(expected, response.Status);
                Assert.False(response.IsUpdateAvailable);
            }
        }

        [Fact]
        public void EachOverloadSendsTheConfigKeysOsAndLanguage()
        {
            // The service logs each request as method, unescaped url, then "-> status", which is
            // why "Windows 7" appears with a plain space.
            var log = new StringWriter();
            using (TestService.Start(TestService.Id, zipPath, log))
            using (var updater = new Updater())
            {
                updater.CheckForUpdate("1.0.0");
                updater.CheckForUpdate("1.0.1", OsType.Windows_7);
                updater.CheckForUpdate("1.0.2", OsType.Windows_7, LanguageType.FRA);
            }

            // The log is read only after the services end; each line is written before the answer
            // is sent, so all three are there once the calls return.
            string requests = log.ToString();
            // The overload without os or language is expected to send os=All and swlang=ENG.
            Assert.Contains("/update/?id=42&type=app&swid=7&ver=1.0.0&os=All&swlang=ENG -> 200", requests);
            Assert.Contains("/update/?id=42&type=app&swid=7&ver=1.0.1&os=Windows 7&swlang=ENG -> 200", requests);
            Assert.Contains("/update/?id=42&type=app&swid=7&ver=1.0.2&os=Windows 7&swlang=FRA -> 200", requests);
        }

        [Fact]
        public void ServiceThatCannotBeReachedGivesServerError()
        {
            // No service is started, and FreePort's port has already been released, so the
            // connection is refused; that failure is expected to map to SERVER_ERROR.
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
