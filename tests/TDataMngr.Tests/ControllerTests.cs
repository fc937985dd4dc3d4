/*
 * Runs TController end to end against a Server started on a free loopback port, with the database
 * reset to two teletracks and a ServiceInit row pointing at that server. Each test then waits up
 * to ten seconds for the outcome and stops the controller before asserting.
 */
namespace RALRIRO.TDataMngrLib.Tests
{
    using System.IO;
    using System.Threading;
    using RALRIRO.OnlineServer;
    using Xunit;

    /// <summary>
    /// The program's start: the controller against the server stand-in and MariaDB.
    /// </summary>
    public class ControllerTests
    {
        private const string TELETRACKS = "INSERT INTO mobitels VALUES (1, 'T032', 0, 0, 0), (2, 'T064', 1, 0, 0);";

        [Fact]
        public void TheControllerBringsTheServersRecordsIntoTheDatabase()
        {
            using (var server = Start())
            {
                Db.Reset(TELETRACKS + ServiceInit(server, "secret"));
                var controller = new TController();

                Assert.True(controller.Start(Db.ConnectionString));
                bool done = SpinWait.SpinUntil(() => Db.Scalar("SELECT (SELECT COUNT(*) FROM datagps) + (SELECT COUNT(*) FROM datagps64)") == 10, 10000);
                // Stopping before the asserts means a failing assertion does not leave the
                // controller running.
                controller.Stop();

                Assert.True(done);
                Assert.Equal(5, Db.Scalar("SELECT COUNT(*) FROM datagps"));
                Assert.Equal(5, Db.Scalar("SELECT COUNT(*) FROM datagps64"));
                Assert.Equal(19, Db.Scalar("SELECT SUM(LastPacketID + LastPacketID64) FROM mobitels"));
            }
        }

        [Fact]
        public void ARefusedAuthenticationAsksForNoData()
        {
            using (var server = Start())
            using (var log = new LogCapture())
            {
                // The password differs from the server's "secret", so the server answers the
                // authentication with ConState 1.
                Db.Reset(TELETRACKS + ServiceInit(server, "wrong"));
                var controller = new TController();

                Assert.True(controller.Start(Db.ConnectionString));
                bool refused = SpinWait.SpinUntil(() => log.Text.Contains("код ответа 1"), 10000);
                controller.Stop();

                Assert.True(refused);
                Assert.DoesNotContain("Запрос пакетов", log.Text);
            }
        }

        [Fact]
        public void BadServerSettingsStopTheStart()
        {
            // The empty server address is the bad setting here; port 20500 lies in the allowed 1 -
            // 65535.
            Db.Reset(TELETRACKS + "INSERT INTO ServiceInit VALUES (3, '', 20500, 'tdm', 'secret');");

            Assert.False(new TController().Start(Db.ConnectionString));
        }

        private static Server Start()
        {
            // Port 0 lets the listener pick any free port, which ServiceInit reads back through
            // server.Port. The StringWriter keeps the server's log out of the console text that
            // LogCapture reads.
            var server = new Server(0, "tdm", "secret", "sample.csv", new StringWriter());
            server.Start();
            return server;
        }

        private static string ServiceInit(Server server, string password)
        {
            return string.Format("INSERT INTO ServiceInit VALUES (3, '127.0.0.1', {0}, 'tdm', '{1}');", server.Port, password);
        }
    }
}
