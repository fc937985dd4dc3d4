namespace RALRIRO.TDataMngrLib.State
{
    /// <summary>
    /// Результат аутентификации.
    /// </summary>
    internal struct AuthenticationResult
    {
        /// <summary>
        /// Пройдена ли аутентификация.
        /// </summary>
        public bool IsAuthenticationPassed;

        /// <summary>
        /// Номер последнего пакета на сервере.
        /// </summary>
        public long LastPacketID;
    }
}
