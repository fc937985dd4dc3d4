namespace RALRIRO.TDataMngrLib
{
    /// <summary>
    /// Настройки работы с телематическим сервером.
    /// </summary>
    internal static class TSettings
    {
        /// <summary>
        /// Адрес сервера.
        /// </summary>
        internal static string Host = "";

        /// <summary>
        /// Порт сервера.
        /// </summary>
        internal static int Port;

        /// <summary>
        /// Логин.
        /// </summary>
        internal static string User = "";

        /// <summary>
        /// Пароль.
        /// </summary>
        internal static string Password = "";

        /// <summary>
        /// Время ожидания ответа сервера, мс.
        /// </summary>
        internal static int SrvAnswerTimeout = 30000;
    }
}
