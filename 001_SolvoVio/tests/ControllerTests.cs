/*
 * Tests the Controller client over HTTP on StandIn.Host, port 80. Connect falls back to
 * StandIn.Password when no password is given, so passing "wrong" takes the refused path. The
 * int-returning calls give a non-negative result on success and the HTTP status negated on
 * failure. Uploads, deletes and the folder listing from ControllerSettings.GetFile are checked as
 * well. File names carry a fresh GUID so that runs never see each other's files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SolvoVio.Connection;
using Welsarel.Studio.Bident;
using Xunit;

namespace SolvoVio.Tests
{
    /// <summary>Welsarel.Studio.Bident.Controller against the controller stand-in.</summary>
    public class ControllerTests
    {
        private static Controller Connect(string password = null) => new Controller(StandIn.Host, 80, StandIn.Account, password ?? StandIn.Password);

        [Fact]
        public async Task StatusAnswersWithTheRightPasswordAndIsNegatedWithoutIt()
        {
            // As ConnectionSettingsWindow's Test Connect reads it.
            Controller controller = Connect();
            // GetAsync returns a positive count on success and keeps the body in getResult. That
            // body is decoded with Encoding.Default before the JSON is read.
            Assert.True(await controller.GetAsync("/script/status") > 0);
            ControllerSettings status = JsonConvert.DeserializeObject<ControllerSettings>(Encoding.Default.GetString(controller.getResult));
            Assert.Equal("0", status.ErrorCode);

            // A bad password is not thrown: the 401 status comes back negated as -401.
            Assert.Equal(-401, await Connect("wrong").GetAsync("/script/status"));
        }

        [Fact]
        public async Task TheThreeUploadsStoreTheFileAndDeleteFileRemovesIt()
        {
            Controller controller = Connect();
            string name = Guid.NewGuid().ToString("N");
            string put = StandIn.TempFile(name + ".talsalia", "a = 1");
            string post = StandIn.TempFile(name + ".mode", "b = 2");
            string cgi = StandIn.TempFile(name + ".cgi.txt", "c = 3");

            // The three calls take different upload overloads: an explicit remote path, the type
            // as the string "script", and UploadType.SCRIPT. The reads below show where each file
            // landed.
            controller.UploadFile(put, "/interpreter-test/" + name + ".talsalia");
            controller.Upload(post, "script");
            controller.Upload(cgi, Controller.UploadType.SCRIPT);

            Assert.Equal("a = 1", Encoding.UTF8.GetString(await controller.GetFile("interpreter-test/" + name + ".talsalia")));
            Assert.Equal("b = 2", Encoding.UTF8.GetString(await controller.GetFile(name + ".mode")));
            Assert.Equal("c = 3", Encoding.UTF8.GetString(await controller.GetFile("/" + name + ".cgi.txt")));

            // After a successful delete, GetFile throws HttpRequestException and a second delete
            // gives -404. A missing file is reported, not ignored.
            Assert.True(controller.DeleteFile("interpreter-test/" + name + ".talsalia") >= 0);
            await Assert.ThrowsAsync<HttpRequestException>(() => controller.GetFile("interpreter-test/" + name + ".talsalia"));
            Assert.Equal(-404, controller.DeleteFile("interpreter-test/" + name + ".talsalia"));
        }

        [Fact]
        public void UploadThrowsWithTheStatusWhenRefused()
        {
            string file = StandIn.TempFile("x.talsalia", "x");
            // Unlike the int-returning calls, UploadFile throws when refused, and the exception
            // text carries the status as "<401>".
            Exception error = Assert.ThrowsAny<Exception>(() => Connect("wrong").UploadFile(file));
            Assert.Contains("<401>", error.ToString());
        }

        [Fact]
        public void SyncCallsReturnTheBodyLengthOrTheNegatedStatus()
        {
            Controller controller = Connect();
            Assert.True(controller.Get("/script/status") > 0);
            // Failures are -404 for an unknown file or index, and -405 when a verb is not allowed
            // on /script/status. Both the dictionary and byte-array overloads are covered.
            Assert.Equal(-404, controller.Get("/files/no-such-file"));
            Assert.True(controller.Put("/cpcads/rt/1", new byte[] { 1, 0, 0, 0 }) >= 0);
            Assert.Equal(-404, controller.Put("/cpcads/rt/999", new byte[] { 1 }));
            Assert.Equal(-405, controller.Post("/script/status", new Dictionary<string, string> { { "a", "1" } }));
            Assert.Equal(-405, controller.Put("/script/status", new Dictionary<string, string> { { "a", "1" } }));
            Assert.Equal(-404, controller.Delete("/files/no-such-file"));
        }

        [Fact]
        public async Task ControllerSettingsGetFileListsAFolder()
        {
            // As the upload lists /interpreter/ before deleting the old program files.
            Controller controller = Connect();
            string name = Guid.NewGuid().ToString("N");
            controller.UploadFile(StandIn.TempFile("Main.talsalia", "x"), "/list-" + name + "/Main.talsalia");
            controller.UploadFile(StandIn.TempFile("Sub.talsalia", "y"), "/list-" + name + "/Sub.talsalia");

            // The folder path ends in "/". Each entry's "name" holds the bare file name, and the
            // order is not fixed, hence the OrderBy.
            var files = await ControllerSettings.GetFile(controller, "/list-" + name + "/");

            Assert.Equal(new[] { "Main.talsalia", "Sub.talsalia" }, files.Select(f => f["name"].ToString()).OrderBy(n => n));
        }
    }
}
