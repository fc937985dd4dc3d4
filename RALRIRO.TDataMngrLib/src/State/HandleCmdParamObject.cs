namespace RALRIRO.TDataMngrLib.State
{
    using RALRIRO.Sockets.Connection;
    using TransitServisLib;

    /// <summary>
    /// Параметры команды для HandleCommand: пакет и соединение, по которому он пришел.
    /// </summary>
    internal class HandleCmdParamObject
    {
        /// <summary>
        /// Пришедший пакет.
        /// </summary>
        public IPacket Packet;

        /// <summary>
        /// Контекст соединения.
        /// </summary>
        public ConnectionInfo ConnectionCtx;
    }
}
