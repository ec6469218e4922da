/*
 * Tests SCPOperation against an SSH server whose port, user, password and folder come from
 * StandIn.Env. One test runs put, list, get and delete on files named with a fresh GUID prefix.
 * The other checks the error for a bad password.
 */
using System;
using System.IO;
using System.Linq;
using sshCmd;
using Xunit;

namespace SolvoVio.Tests
{
    /// <summary>sshCmd.SCPOperation against the sshd that .ci/run starts on this machine.</summary>
    public class ScpOperationTests
    {
        private static SCPOperation Open(string password = null) =>
            new SCPOperation(StandIn.Host, StandIn.Env("SCP_TEST_PORT"), StandIn.Env("SCP_TEST_USER"), password ?? StandIn.Env("SCP_TEST_PASSWORD"));

        [Fact]
        public void PutsListsGetsAndDeletesOnlyProgramFiles()
        {
            SCPOperation scp = Open();
            Assert.True(scp.Connect());
            Assert.True(scp.Connected);
            // Files of this test's own, in the folder that .ci/run made for the test user.
            string prefix = StandIn.Env("SCP_TEST_DIR") + "/" + Guid.NewGuid().ToString("N");
            try
            {
                scp.Put(StandIn.TempFile("Main.talsalia", "a = 1"), prefix + "-Main.talsalia");
                // Putting a non-program file still returns 1, and that file must survive
                // DeleteDirectory later.
                Assert.Equal(1, scp.Put(StandIn.TempFile("notes.txt", "n"), prefix + "-notes.txt"));

                Assert.Contains(prefix + "-notes.txt", scp.GetListDirectory(StandIn.Env("SCP_TEST_DIR")));
                // Get keeps the remote file name, so the local copy is that name inside the temp
                // folder.
                string download = Path.GetDirectoryName(StandIn.TempFile("x", ""));
                scp.Get(prefix + "-Main.talsalia", download);
                Assert.Equal("a = 1", File.ReadAllText(Path.Combine(download, Path.GetFileName(prefix) + "-Main.talsalia")));

                // DeleteDirectory removes only program files, so the .talsalia file goes while
                // notes.txt stays.
                scp.DeleteDirectory(StandIn.Env("SCP_TEST_DIR"));
                var left = scp.GetListDirectory(StandIn.Env("SCP_TEST_DIR"));
                Assert.DoesNotContain(prefix + "-Main.talsalia", left);
                Assert.Contains(prefix + "-notes.txt", left);
            }
            finally
            {
                Assert.True(scp.Disconnect());
            }
            Assert.False(scp.Connected);
        }

        [Fact]
        public void ABadPasswordIsReportedAsAConnectFailure()
        {
            // A refused login surfaces from Connect as a plain Exception whose message starts with
            // a fixed prefix.
            Exception error = Assert.Throws<Exception>(() => Open("wrong password").Connect());
            Assert.StartsWith("連接SFTP失敗", error.Message);
        }
    }
}
