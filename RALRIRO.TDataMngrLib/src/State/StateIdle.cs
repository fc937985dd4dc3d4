/*
 * Keeps the controller in a state that does no work until stopped. InnerRun waits on the event in
 * one-second slices until Stop sets shouldStop, and every incoming packet is reported as
 * unhandled. It is built without a communicator.
 */
namespace RALRIRO.TDataMngrLib.State
{
    using RALRIRO.SrvKernel.SrvSystem.Messages;

    /// <summary>
    /// Состояние выполнения холостого хода.
    /// </summary>
    internal class StateIdle : AbstractCtrlState
    {
        /// <summary>
        /// Время ожидания в холостом ходу.
        /// </summary>
        private const int IDLE_TIMEOUT = 1000;


        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="iMsgDispatcher">Диспетчер сообщений.</param>
        public StateIdle(IMsgDispatcher iMsgDispatcher)
            : base(iMsgDispatcher, null)
        {
        }

        /// <summary>
        /// Выполнить внутренний метод запуска.
        /// </summary>
        protected override void InnerRun()
        {
            while (!this.shouldStop)
            {
                // Stop sets the event, so the loop ends promptly. Otherwise it wakes every
                // IDLE_TIMEOUT milliseconds to recheck the flag.
                this.waitEvent.WaitOne(IDLE_TIMEOUT, false);
            }
        }

        /// <summary>
        /// Получить имя состояния.
        /// </summary>
        /// <returns>Имя состояния.</returns>
        protected override TControllerState GetStateName()
        {
            return TControllerState.Idle;
        }

        /// <summary>
        /// Обработать команду.
        /// </summary>
        /// <param name="parameters">Параметры метода.</param>
        public override void HandleCommand(object parameters)
        {
            // No packet is expected here. The event is not set, so the idle wait is unaffected.
            WriteErrorCommand(((HandleCmdParamObject)parameters).Packet.GetType().Name);
        }
    }
}
