namespace RALRIRO.TDataMngrLib.State
{
    /// <summary>
    /// Управляющее состояние.
    /// </summary>
    internal interface ICtrlState
    {
        /// <summary>
        /// Запущено ли состояние.
        /// </summary>
        bool Active { get; }

        /// <summary>
        /// Код ответа сервера.
        /// </summary>
        int SrvResponseCode { get; }

        /// <summary>
        /// Номер сообщения в пакете ОТВЕТ ОТ СЕРВЕРА.
        /// </summary>
        int SrvMessageID { get; }

        /// <summary>
        /// Имя состояния.
        /// </summary>
        TControllerState StateName { get; }

        /// <summary>
        /// Выполнить основной выполняемый метод.
        /// </summary>
        void Run();

        /// <summary>
        /// Обработать команду.
        /// </summary>
        /// <param name="parameters">Параметры метода.</param>
        void HandleCommand(object parameters);

        /// <summary>
        /// Остановить.
        /// </summary>
        void Stop();
    }
}
