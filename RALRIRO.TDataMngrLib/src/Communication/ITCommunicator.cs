namespace RALRIRO.TDataMngrLib.Communication
{
    /// <summary>
    /// Коммуникатор с телематическим сервером.
    /// </summary>
    internal interface ITCommunicator
    {
        /// <summary>
        /// Отправить запрос аутентификации.
        /// </summary>
        /// <param name="user">Логин.</param>
        /// <param name="password">Пароль.</param>
        void SendAuthentication(string user, string password);

        /// <summary>
        /// Отправить запрос пакетов телетрека с номерами в (fromPacketID, toPacketID].
        /// </summary>
        /// <param name="devIdShort">Сокращенный идентификатор телетрека.</param>
        /// <param name="fromPacketID">Номер последнего полученного пакета.</param>
        /// <param name="toPacketID">Номер последнего пакета на сервере.</param>
        void SendQuery(string devIdShort, long fromPacketID, long toPacketID);
    }
}
