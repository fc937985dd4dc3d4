namespace RALRIRO.TDataMngrLib.State
{
    /// <summary>
    /// Имена управляющих состояний.
    /// </summary>
    internal enum TControllerState
    {
        /// <summary>
        /// Аутентификация.
        /// </summary>
        Authentication,

        /// <summary>
        /// Запросы о доставке последних посланных на сервер пакетов.
        /// </summary>
        QueryLastPackets,

        /// <summary>
        /// Холостой ход.
        /// </summary>
        Idle
    }
}
