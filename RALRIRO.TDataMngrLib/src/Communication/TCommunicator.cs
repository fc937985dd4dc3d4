namespace RALRIRO.TDataMngrLib.Communication
{
    using System;
    using System.IO;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using RALRIRO.Protocol.Online;
    using RALRIRO.Sockets.Connection;
    using RALRIRO.SrvKernel.ErrorHandling;
    using RALRIRO.SrvKernel.Logging;
    using TransitServisLib;

    /// <summary>
    /// Коммуникатор с телематическим сервером по TCP: пакеты передаются строками PacketCodec.
    /// </summary>
    internal class TCommunicator : ITCommunicator
    {
        /// <summary>
        /// Соединение с сервером.
        /// </summary>
        private TcpClient client;

        /// <summary>
        /// Запись строк пакетов в соединение.
        /// </summary>
        private StreamWriter writer;

        /// <summary>
        /// Закрыто ли соединение методом Close.
        /// </summary>
        private volatile bool closed;

        /// <summary>
        /// Пришел пакет от сервера.
        /// </summary>
        public event IncomPacketFromSrv PacketFromSrv;

        /// <summary>
        /// Контекст соединения с сервером.
        /// </summary>
        public ConnectionInfo ConnectionCtx { get; private set; }

        /// <summary>
        /// Подключиться к TSettings.Host:TSettings.Port и начать чтение пакетов в фоновом потоке.
        /// </summary>
        public void Connect()
        {
            this.client = new TcpClient();
            this.client.Connect(TSettings.Host, TSettings.Port);
            this.ConnectionCtx = new ConnectionInfo(this.client.Client.RemoteEndPoint);

            NetworkStream stream = this.client.GetStream();
            this.writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            StreamReader reader = new StreamReader(stream, Encoding.UTF8);

            Thread readThread = new Thread(() => this.ReadPackets(reader));
            readThread.IsBackground = true;
            readThread.Name = "TCommunicator";
            readThread.Start();
        }

        /// <summary>
        /// Закрыть соединение.
        /// </summary>
        public void Close()
        {
            this.closed = true;
            if (this.client != null)
            {
                this.client.Close();
            }
        }

        /// <summary>
        /// Отправить запрос аутентификации.
        /// </summary>
        public void SendAuthentication(string user, string password)
        {
            this.Send(new PacketAuthentication { Login = user, Password = password });
        }

        /// <summary>
        /// Отправить запрос пакетов телетрека с номерами в (fromPacketID, toPacketID].
        /// </summary>
        public void SendQuery(string devIdShort, long fromPacketID, long toPacketID)
        {
            Logger.Write(string.Format("Запрос пакетов телетрека {0} с номерами от {1} (не включая) до {2}", devIdShort, fromPacketID, toPacketID));
            this.Send(new PacketQuery { DevIdShort = devIdShort, FromPacketID = fromPacketID, ToPacketID = toPacketID });
        }

        private void Send(IPacket packet)
        {
            lock (this.writer)
            {
                this.writer.WriteLine(PacketCodec.Assemble(packet));
            }
        }

        /// <summary>
        /// Читать пакеты до закрытия соединения; строка, которую нельзя разобрать, пропускается.
        /// </summary>
        private void ReadPackets(StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    IPacket packet;
                    try
                    {
                        packet = PacketCodec.Disassemble(line);
                    }
                    catch (PacketDisassemblingException ex)
                    {
                        ErrorHandler.Handle(ex);
                        continue;
                    }

                    IncomPacketFromSrv handler = this.PacketFromSrv;
                    if (handler != null)
                    {
                        handler(packet);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                if (!this.closed)
                {
                    ErrorHandler.Handle(ex);
                }
            }
        }
    }
}
