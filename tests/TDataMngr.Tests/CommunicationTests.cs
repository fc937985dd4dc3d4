/*
 * Drives the controller states for authentication, querying last packets and idle waiting over a
 * real TCommunicator TCP connection, against the Server started for each test or a ScriptedServer
 * that replies with fixed text. Connect writes host, port, user and password into the static
 * TSettings before creating and connecting the communicator, and routes each received packet to
 * the current state. The Dispatcher keeps the last message a state posts, while LogCapture and
 * serverLog collect the text the tests search. Dispose restores the answer timeout, closes the
 * communicator and stops the server.
 */
namespace RALRIRO.TDataMngrLib.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using RALRIRO.OnlineServer;
    using RALRIRO.Protocol.Online;
    using RALRIRO.SrvKernel.SrvSystem.Messages;
    using RALRIRO.TDataMngrLib.Communication;
    using RALRIRO.TDataMngrLib.State;
    using Xunit;

    /// <summary>
    /// The states through the real TCommunicator, against the server stand-in or a scripted server.
    /// </summary>
    public class CommunicationTests : IDisposable
    {
        /// <summary>
        /// The server's own log; the query test checks it to show a teletrack was never asked for.
        /// </summary>
        private readonly StringWriter serverLog = new StringWriter();
        private readonly Server server;
        private readonly Dispatcher dispatcher = new Dispatcher();
        private readonly LogCapture log = new LogCapture();
        /// <summary>
        /// TSettings is static, so the timeout one test lowers is saved here and put back in
        /// Dispose to keep it out of later tests.
        /// </summary>
        private readonly int answerTimeout = TSettings.SrvAnswerTimeout;
        private TCommunicator communicator;
        private ICtrlState state;

        public CommunicationTests()
        {
            this.server = new Server(0, "tdm", "secret", "sample.csv", this.serverLog);
            this.server.Start();
        }

        public void Dispose()
        {
            TSettings.SrvAnswerTimeout = this.answerTimeout;
            this.communicator?.Close();
            this.server.Dispose();
            this.log.Dispose();
        }

        [Fact]
        public void AuthenticationPassesWithTheServersLastPacketNumber()
        {
            StateAuthentication auth = this.Connect(this.server.Port, "secret", c => new StateAuthentication(this.dispatcher, c));

            auth.Run();

            AuthenticationResult result = (AuthenticationResult)this.dispatcher.Posted.Params;
            Assert.True(result.IsAuthenticationPassed);
            Assert.Equal(10, result.LastPacketID);
            Assert.Equal(0, auth.SrvResponseCode);
        }

        [Fact]
        public void AWrongPasswordGivesANonZeroResponseCode()
        {
            StateAuthentication auth = this.Connect(this.server.Port, "wrong", c => new StateAuthentication(this.dispatcher, c));

            auth.Run();

            Assert.NotEqual(0, auth.SrvResponseCode);
        }

        [Fact]
        public void NoAnswerTimesOutAndFailsTheAuthentication()
        {
            using (var silent = new ScriptedServer())
            {
                // Set after creating a ScriptedServer with no answer, so the authentication
                // request gets no reply and only the shortened timeout ends the wait.
                TSettings.SrvAnswerTimeout = 300;
                this.Connect(silent.Port, "secret", c => new StateAuthentication(this.dispatcher, c)).Run();
            }

            Assert.False(((AuthenticationResult)this.dispatcher.Posted.Params).IsAuthenticationPassed);
            Assert.Contains("TDM_18", this.log.Text);
            Assert.Contains("TDM_3", this.log.Text);
        }

        [Fact]
        public void AnUnreadableLineIsReportedAndReadingGoesOn()
        {
            // Each line the client sends is answered with two lines, one that is not a packet and
            // then an ACK; authentication passing shows reading carried on past the bad line.
            using (var scripted = new ScriptedServer("not a packet\nACK;0;1;10"))
            {
                StateAuthentication auth = this.Connect(scripted.Port, "secret", c => new StateAuthentication(this.dispatcher, c));
                auth.Run();
            }

            Assert.True(((AuthenticationResult)this.dispatcher.Posted.Params).IsAuthenticationPassed);
            Assert.Contains("not a packet", this.log.Text);
        }

        [Fact]
        public void QueryAsksForTheTeletracksBehindAndStoresTheirRecords()
        {
            // Rows are ID, short ID, Is64, LastPacketID and LastPacketID64, so T032 is 32-bit at
            // packet 3, T064 is 64-bit at 0 and C000 is 32-bit at 10. With the server's last
            // packet at 10, C000 is already up to date and is never queried.
            var dataManager = Db.Reset("INSERT INTO mobitels VALUES (1, 'T032', 0, 3, 0), (2, 'T064', 1, 0, 0), (3, 'C000', 0, 10, 0);");
            dataManager.InitLocalCache();
            this.Connect(this.server.Port, "secret", c => new StateAuthentication(this.dispatcher, c)).Run();
            StateQueryLastPackets query = new StateQueryLastPackets(this.dispatcher, this.communicator, dataManager);
            query.LastSrvPacketID = ((AuthenticationResult)this.dispatcher.Posted.Params).LastPacketID;
            // From here on, the server's answers go to the query rather than to the authentication
            // state.
            this.state = query;

            query.Run();

            Assert.Equal(3, Db.Scalar("SELECT COUNT(*) FROM datagps WHERE Mobitel_ID = 1 AND SrvPacketID > 3"));
            Assert.Equal(5, Db.Scalar("SELECT COUNT(*) FROM datagps64 WHERE Mobitel_ID = 2"));
            Assert.Equal(9, Db.Scalar("SELECT LastPacketID FROM mobitels WHERE Mobitel_ID = 1"));
            Assert.Equal(10, Db.Scalar("SELECT LastPacketID64 FROM mobitels WHERE Mobitel_ID = 2"));
            Assert.DoesNotContain("QUERY C000", this.serverLog.ToString());
        }

        [Fact]
        public void AResultForAnotherTeletrackStopsTheQuery()
        {
            var dataManager = Db.Reset("INSERT INTO mobitels VALUES (1, 'T032', 0, 0, 0), (2, 'T064', 1, 0, 0);");
            dataManager.InitLocalCache();
            // Every request is answered with a RESULT for a short ID that is not in mobitels.
            using (var scripted = new ScriptedServer("RESULT;" + PacketCodec.MessageIdOf("ZZZZ") + ";"))
            {
                // The query runs without authenticating first; a LastSrvPacketID of 10 puts both
                // teletracks, at packet 0, behind the server.
                StateQueryLastPackets query = this.Connect(scripted.Port, "secret", c => new StateQueryLastPackets(this.dispatcher, c, dataManager));
                query.LastSrvPacketID = 10;

                query.Run();

                // Only one request reached the server, so the unexpected result ended the query
                // before the second teletrack was asked.
                Assert.Single(scripted.Received);
            }

            Assert.Contains("TDM_16", this.log.Text);
        }

        [Fact]
        public void IdleRunsUntilStopAndWarnsOfAPacket()
        {
            // StateIdle gets no communicator and still receives packets through the handler
            // Connect installs; Run blocks, so it goes on its own thread.
            StateIdle idle = this.Connect(this.server.Port, "secret", c => new StateIdle(this.dispatcher));
            Thread thread = new Thread(idle.Run);
            thread.Start();

            // The server's answer to this request is the packet the idle state must log while
            // staying in Run.
            this.communicator.SendAuthentication("tdm", "secret");
            Assert.True(SpinWait.SpinUntil(() => this.log.Text.Contains("TDM_7"), 5000));
            Assert.True(thread.IsAlive);

            idle.Stop();
            Assert.True(thread.Join(5000));
            Assert.NotNull(this.dispatcher.Posted);
        }

        /// <summary>
        /// Connects a TCommunicator and hands each of its packets to the state, as the controller does.
        /// </summary>
        private T Connect<T>(int port, string password, Func<TCommunicator, T> makeState) where T : ICtrlState
        {
            TSettings.Host = "127.0.0.1";
            TSettings.Port = port;
            TSettings.User = "tdm";
            TSettings.Password = password;
            this.communicator = new TCommunicator();
            T made = makeState(this.communicator);
            this.state = made;
            // The handler reads this.state when each packet arrives, not when it is attached, so a
            // test can swap states on one connection.
            this.communicator.PacketFromSrv += packet => this.state.HandleCommand(
                new HandleCmdParamObject { Packet = packet, ConnectionCtx = this.communicator.ConnectionCtx });
            this.communicator.Connect();
            return made;
        }

        private class Dispatcher : IMsgDispatcher
        {
            internal MessageSpec Posted;

            public void Post(MessageSpec message)
            {
                this.Posted = message;
            }
        }

        /// <summary>
        /// Takes one connection and answers each line it reads with the given text, or with nothing.
        /// </summary>
        private class ScriptedServer : IDisposable
        {
            internal readonly List<string> Received = new List<string>();
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private TcpClient client;

            internal ScriptedServer(string answer = null)
            {
                this.listener.Start();
                // A background thread accepts exactly one connection and serves it until the
                // client closes; being a background thread, it does not hold the process open.
                new Thread(() =>
                {
                    // Dispose closing the client or listener while the thread waits makes Accept
                    // or ReadLine throw, and these exception types end the thread quietly.
                    try
                    {
                        this.client = this.listener.AcceptTcpClient();
                        var reader = new StreamReader(this.client.GetStream());
                        // AutoFlush sends each answer at once, and an answer containing \n arrives
                        // as several lines.
                        var writer = new StreamWriter(this.client.GetStream()) { AutoFlush = true, NewLine = "\n" };
                        for (string line; (line = reader.ReadLine()) != null;)
                        {
                            lock (this.Received)
                            {
                                this.Received.Add(line);
                            }

                            // A null answer leaves the server silent, which is how the timeout
                            // test gets no reply.
                            if (answer != null)
                            {
                                writer.WriteLine(answer);
                            }
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is SocketException || ex is InvalidOperationException)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            internal int Port => ((IPEndPoint)this.listener.LocalEndpoint).Port;

            public void Dispose()
            {
                this.client?.Close();
                this.listener.Stop();
            }
        }
    }
}
