/*
 * Provides the shared run cycle for controller states. Run marks the state active, PrepareRun
 * creates a fresh AutoResetEvent, InnerRun does the state's work and FinalizeRun closes the event.
 * A done message is always posted to the dispatcher before the state becomes inactive. Subclasses
 * wait on waitEvent, which is set by HandleCommand (called on another thread when a server packet
 * arrives) or by Stop. waitEventSync guards the event so it is never set after being closed.
 * shouldStop and answerReceived let InnerRun tell a reply apart from a timeout or a stop request.
 */
namespace RALRIRO.TDataMngrLib.State
{
    using System;
    using System.Threading;
    using RALRIRO.SrvKernel.ErrorHandling;
    using RALRIRO.SrvKernel.Logging;
    using RALRIRO.SrvKernel.SrvSystem.Messages;
    using RALRIRO.TDataMngrLib.Communication;

    /// <summary>
    /// Абстрактный класс управляющего состояния.
    /// </summary>
    internal class AbstractCtrlState : ICtrlState
    {
        #region Поля

        /// <summary>
        /// Коммуникатор.
        /// </summary>
        protected volatile ITCommunicator communicator;

        /// <summary>
        /// Необходимо ли освободить занимаемые ресурсы и остановиться.
        /// </summary>
        protected volatile bool shouldStop;

        /// <summary>
        /// Диспетчер сообщений.
        /// </summary>
        private volatile IMsgDispatcher msgDispatcher;

        /// <summary>
        /// Событие ожидания ответа от сервера.
        /// </summary>
        protected volatile EventWaitHandle waitEvent;

        /// <summary>
        /// Объект синхронизации: событие не закрывается, пока другой поток его устанавливает.
        /// </summary>
        protected readonly object waitEventSync = new object();

        /// <summary>
        /// Получен ли ответ от сервера.
        /// </summary>
        protected volatile bool answerReceived;

        /// <summary>
        /// Запущено ли
        /// </summary>
        private volatile bool active;

        /// <summary>
        /// Код ответа сервера.
        /// </summary>
        protected volatile int srvResponseCode;

        /// <summary>
        /// Номер сообщения в пакете ОТВЕТ ОТ СЕРВЕРА.
        /// </summary>
        protected volatile int srvMessageID;

        #endregion

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="iMsgDispatcher">Диспетчер сообщений.</param>
        /// <param name="iCommunicator">Коммуникатор.</param>
        public AbstractCtrlState(IMsgDispatcher iMsgDispatcher, ITCommunicator iCommunicator)
        {
            // The communicator may be null for states that never send, as the idle state shows.
            this.msgDispatcher = iMsgDispatcher;
            this.communicator = iCommunicator;

            this.shouldStop = false;
            this.active = false;
        }

        #region Закрытые методы

        /// <summary>
        /// Отправить диспетчеру сообщение об окончании работы с параметром.
        /// </summary>
        /// <param name="parameter">Параметр для передачи.</param>
        protected void PostDoneMessage(object parameter)
        {
            // The message tells the dispatcher which state finished through Sender, and carries an
            // optional result in Params.
            MessageSpec message = new MessageSpec();
            message.msgType = MessageType.CtrlStateAllDone;
            message.Sender = this;
            message.Params = parameter;
            
            this.msgDispatcher.Post(message);
        }

        /// <summary>
        /// Отправить диспетчеру сообщение об окончании работы.
        /// </summary>
        protected virtual void PostDoneMessage()
        {
            // Subclasses override this to attach a result; the base version posts null.
            PostDoneMessage(null);
        }

        /// <summary>
        /// Выполнить подготовку к выполнению основного метода.
        /// </summary>
        protected virtual void PrepareRun()
        {
            // Because the flag is reset here, a Stop issued before Run starts is discarded. Only
            // Stop calls made after PrepareRun end the run.
            this.shouldStop = false; // Не стоит до начала основного метода.
            // This creates a new unsignalled event for each run. If Set is called with no waiter,
            // the signal stays pending and the next WaitOne returns at once, so a reply that
            // arrives before the wait is not lost.
            this.waitEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// Выполнить подготовку к завершению работы метода.
        /// </summary>
        protected virtual void FinalizeRun()
        {
            // Освобождаем событие, если оно было создано.
            lock (this.waitEventSync)
            {
                // The field is nulled under the same lock that Stop and HandleCommand take. Their
                // later Set calls therefore skip the event instead of touching a closed handle.
                if (this.waitEvent != null)
                {
                    this.waitEvent.Close();
                    this.waitEvent = null;
                }
            }
        }

        /// <summary>
        /// Выполнить внутренний метод запуска.
        /// </summary>
        protected virtual void InnerRun()
        {
            // Subclasses must override InnerRun; calling the base version always throws.
            throw new NotImplementedException(
                string.Format("Srv_1. Метод {0} класса {1} должен быть перекрыт в потомках. Не следует вызывать его напрямую.",
                    "InnerRun", "AbstractCtrlState"));
        }

        /// <summary>
        /// Получить имя состояния.
        /// </summary>
        /// <returns>Имя состояния.</returns>
        protected virtual TControllerState GetStateName()
        {
            // StateName, WriteErrorCommand and WriteTimeoutError all call this, so a subclass that
            // does not override it makes them throw.
            throw new NotImplementedException(
                string.Format("Srv_1. Метод {0} класса {1} должен быть перекрыт в потомках. Не следует вызывать его напрямую.",
                    "GetStateName", "AbstractCtrlState"));
        }

        #endregion

        #region Интерфейс ICtrlState

        /// <summary>
        /// Запущено ли состояние.
        /// </summary>
        public bool Active
        {
            get
            {
                return this.active;
            }
        }

        /// <summary>
        /// Код ответа сервера.
        /// </summary>
        public int SrvResponseCode
        {
            get
            {
                return this.srvResponseCode;
            }
        }
        /// <summary>
        /// Номер сообщения в пакете ОТВЕТ ОТ СЕРВЕРА.
        /// </summary>
        public int SrvMessageID
        {
            get
            {
                return this.srvMessageID;
            }
        }

        /// <summary>
        /// Имя состояния.
        /// </summary>
        public TControllerState StateName
        {
            // Evaluated on each access through GetStateName.
            get { return GetStateName(); }
        }

        /// <summary>
        /// Выполнить основной выполняемый метод.
        /// </summary>
        public void Run()
        {
            // Active is true for the whole of Run, including the finalize and done-message steps.
            this.active = true;

            try
            {
                // If PrepareRun throws, FinalizeRun is skipped but the done message is still
                // posted. An exception from InnerRun reaches the caller after both finally blocks
                // have run.
                this.PrepareRun();
                try
                {
                    this.InnerRun();
                }
                finally
                {
                    this.FinalizeRun();
                }     
            }
            finally
            {
                // Posted on every exit path, success or exception, so the dispatcher always learns
                // that the state ended.
                this.PostDoneMessage();
                this.active = false;
            }
        }

        /// <summary>
        /// Обработать команду.
        /// </summary>
        /// <param name="parameters">Параметры метода.</param>
        public virtual void HandleCommand(object parameters)
        {
            // Each concrete state overrides this to accept the packets it expects; the base
            // version always throws.
            throw new NotImplementedException(string.Format("Srv_1. Метод {0} класса {1} должен быть перекрыт в потомках. Не следует вызывать его напрямую.",
                    "HandleCommand", "AbstractCtrlState"));
        }

        /// <summary>
        /// Остановить.
        /// </summary>
        public virtual void Stop()
        {
            // The flag is set before the event so that the woken InnerRun sees shouldStop, ends
            // its loop and suppresses the timeout error.
            this.shouldStop = true;

            lock (this.waitEventSync)
            {
                if (this.waitEvent != null)
                {
                    // The event is null outside the window between PrepareRun and FinalizeRun; in
                    // that case only the flag takes effect.
                    this.waitEvent.Set();
                }
            }
        }

        #endregion

        /// <summary>
        /// Обработать неизвестную команду.
        /// </summary>
        /// <param name="commandTypeName">Имя типа команды.</param>
        protected void WriteErrorCommand(string commandTypeName)
        {
            // Reported as a warning: an unexpected packet type does not end the state.
            ErrorHandler.Handle(
                new ApplicationException(string.Format("TDM_7. Обработка команды {0} не реализована в данном состоянии {1}.",
                 commandTypeName, this.StateName)), ErrorLevel.Warning);
        }

        /// <summary>
        /// Вывести ошибку таймаута ожидания ответа сервера.
        /// </summary>
        protected void WriteTimeoutError()
        {
            // A wait cut short by Stop also leaves answerReceived false. This check keeps that
            // case from being reported as a timeout.
            if (!this.shouldStop)
            {
                // SrvAnswerTimeout is the millisecond value passed to WaitOne, so 30000 is
                // reported as 30 seconds. Integer division drops any remainder.
                ErrorHandler.Handle(
                    new ApplicationException(string.Format("TDM_18. Таймаут {0} сек. ожидания ответа сервера истек (состояние {1}).",                   
                     TSettings.SrvAnswerTimeout / 1000, this.StateName)));
            }
        }

        /// <summary>
        /// Вывести сообщение об отладке во время отправки запроса о доставке последних посланных на сервер пакетов.
        /// </summary>
        /// <param name="loginInAnswer">Логин в ответе на запрос.</param>
        protected void WriteDebugSendQueryAnswer(string loginInAnswer)
        {
            Logger.WriteDebug(
                    string.Format("В ответе на запрос указано, что пришли данные телетрека {0}. Состояние {1}",
                        loginInAnswer, this.StateName));            
        }
    }
}
