// Stand-in for the maker's sockets library (RALRIRO.Sockets), written from its callers in this
// project: only the members that they call.
namespace RALRIRO.Sockets.Connection
{
    using System.Net;

    /// <summary>
    /// Сведения о TCP-соединении, по которому пришел пакет.
    /// </summary>
    public class ConnectionInfo
    {
        public ConnectionInfo(EndPoint remoteEndPoint)
        {
            this.RemoteEndPoint = remoteEndPoint;
        }

        /// <summary>
        /// Адрес другой стороны соединения.
        /// </summary>
        public EndPoint RemoteEndPoint { get; private set; }

        public override string ToString()
        {
            return this.RemoteEndPoint.ToString();
        }
    }
}

namespace RALRIRO.Sockets.Srv
{
    /// <summary>
    /// Проверки параметров TCP/IP.
    /// </summary>
    public static class TcpIP
    {
        /// <summary>
        /// Допустим ли номер TCP-порта (1 - 65535).
        /// </summary>
        public static bool ValidateTcpPort(int port)
        {
            return port >= 1 && port <= 65535;
        }
    }
}
