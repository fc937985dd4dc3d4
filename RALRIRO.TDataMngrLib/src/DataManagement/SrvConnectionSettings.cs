namespace RALRIRO.TDataMngrLib.DataManagement
{
    /// <summary>
    /// Настройки подключения к телематическому серверу.
    /// </summary>
    internal struct SrvConnectionSettings
    {
        /// <summary>
        /// Адрес сервера.
        /// </summary>
        public string Host;

        /// <summary>
        /// Порт сервера.
        /// </summary>
        public int Port;

        /// <summary>
        /// Логин.
        /// </summary>
        public string User;

        /// <summary>
        /// Пароль.
        /// </summary>
        public string Password;
    }
}
