// Stand-in for the telematics server: a console program that listens on 127.0.0.1 and serves the
// GPS records of a CSV file in the Online packets of stubs/Online.cs. Authentication with the
// login and password given on the command line answers PacketAckExSr with ConState 0 and the
// greatest SrvPacketID of the file (a wrong login or password gives ConState 1); a query answers
// PacketResult with the teletrack's records whose SrvPacketID lies in (from, to]; a query before
// the authentication gives ConState 2.
namespace RALRIRO.OnlineServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using RALRIRO.Protocol.Online;
    using TransitServisLib;

    /// <summary>
    /// Сервер: принимает соединения и отвечает на пакеты каждого в своем потоке.
    /// </summary>
    public class Server : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string login;
        private readonly string password;
        private readonly TextWriter log;
        private readonly List<TcpClient> clients = new List<TcpClient>();

        /// <summary>
        /// Записи файла данных: DevIdShort и запись.
        /// </summary>
        private readonly List<KeyValuePair<string, GpsRecord>> records = new List<KeyValuePair<string, GpsRecord>>();

        /// <summary>
        /// Наибольший SrvPacketID файла данных.
        /// </summary>
        private readonly long lastPacketID;

        /// <param name="port">Порт на 127.0.0.1 (0 - любой свободный).</param>
        /// <param name="login">Логин клиента.</param>
        /// <param name="password">Пароль клиента.</param>
        /// <param name="dataFile">CSV: строка заголовка, затем DevIdShort и поля GpsRecord по порядку.</param>
        /// <param name="log">Журнал запросов.</param>
        public Server(int port, string login, string password, string dataFile, TextWriter log)
        {
            this.login = login;
            this.password = password;
            this.log = TextWriter.Synchronized(log);
            foreach (string line in File.ReadLines(dataFile).Skip(1).Where(line => line.Trim().Length > 0))
            {
                int comma = line.IndexOf(',');
                this.records.Add(new KeyValuePair<string, GpsRecord>(
                    line.Substring(0, comma).Trim(), PacketCodec.DisassembleRecord(line.Substring(comma + 1))));
            }

            this.lastPacketID = this.records.Select(record => record.Value.SrvPacketID).DefaultIfEmpty(0).Max();
            this.listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// Порт, на котором сервер слушает.
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            this.listener.Start();
            new Thread(this.Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            this.listener.Stop();
            lock (this.clients)
            {
                this.clients.ForEach(client => client.Close());
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = this.listener.AcceptTcpClient();
                    lock (this.clients)
                    {
                        this.clients.Add(client);
                    }

                    new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is InvalidOperationException)
            {
                // Сервер остановлен (в том числе до первого ожидания подключения).
            }
        }

        private void Serve(TcpClient client)
        {
            EndPoint peer = client.Client.RemoteEndPoint;
            this.log.WriteLine("{0}: connected", peer);
            bool authenticated = false;
            int messageID = 0;
            try
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0)
                    {
                        continue;
                    }

                    try
                    {
                        writer.WriteLine(PacketCodec.Assemble(this.Answer(PacketCodec.Disassemble(line), ref authenticated, ++messageID)));
                    }
                    catch (PacketDisassemblingException ex)
                    {
                        this.log.WriteLine("{0}: {1}", peer, ex.Message);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // Соединение закрыто.
            }

            this.log.WriteLine("{0}: closed", peer);
        }

        private IPacket Answer(IPacket request, ref bool authenticated, int messageID)
        {
            if (request is PacketAuthentication auth)
            {
                authenticated = auth.Login == this.login && auth.Password == this.password;
                this.log.WriteLine("AUTH {0}: {1}", auth.Login, authenticated ? "accepted, last packet " + this.lastPacketID : "refused");
                return new PacketAckExSr { ConState = authenticated ? 0 : 1, MessageID = messageID, IDLastPack = authenticated ? this.lastPacketID : 0 };
            }

            if (request is PacketQuery query && authenticated)
            {
                PacketResult result = new PacketResult { MessageID = PacketCodec.MessageIdOf(query.DevIdShort) };
                result.res_query.AddRange(this.records
                    .Where(record => record.Key == query.DevIdShort
                        && record.Value.SrvPacketID > query.FromPacketID && record.Value.SrvPacketID <= query.ToPacketID)
                    .Select(record => record.Value));
                this.log.WriteLine("QUERY {0} ({1}, {2}]: {3} records", query.DevIdShort, query.FromPacketID, query.ToPacketID, result.res_query.Count);
                return result;
            }

            this.log.WriteLine("{0} refused: not authenticated or not a request", request.GetType().Name);
            return new PacketAckExSr { ConState = 2, MessageID = messageID };
        }
    }
}
