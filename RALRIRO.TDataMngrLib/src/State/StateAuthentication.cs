/*
 * Runs the authentication step with the server. InnerRun sends the configured user and password
 * through the communicator and waits up to SrvAnswerTimeout for a reply. HandleCommand, called on
 * the receiving thread, records a PacketAckExSr reply's connection state, message number and last
 * server packet number, marks authentication passed, and then wakes the waiting run. When Run
 * ends, the overridden PostDoneMessage hands the pass flag and last packet number to the
 * dispatcher as an AuthenticationResult.
 */
namespace RALRIRO.TDataMngrLib.State
{
    using System;
    using System.Threading;
    using RALRIRO.Protocol.Online;
    using RALRIRO.SrvKernel.ErrorHandling;
    using RALRIRO.SrvKernel.Logging;
    using RALRIRO.SrvKernel.SrvSystem.Messages;
    using RALRIRO.TDataMngrLib.Communication;

    /// <summary>
    /// Состояние выполнения аутентификации.
    /// </summary>
    internal class StateAuthentication : AbstractCtrlState
    {
        /// <summary>
        /// Сообщение при удачной аутентификации.
        /// </summary>
        private const string AUTH_PROC_OK = "Аутентификация завершена. Номер последнего пакета на сервере {0}";

        /// <summary>
        /// Номер последнего пакета на сервере.
        /// </summary>
        private long lastPacketID;

        /// <summary>
        /// Пройдена ли аутентификация.
        /// </summary>
        private volatile bool passed;


        /// <summary>
        /// Номер последнего пакета на сервере.
        /// </summary>
        private long LastPacketID
        {
            get
            {
                // Interlocked keeps the 64-bit value whole on 32-bit platforms. It is written on
                // the reply thread and read on the run thread.
                return Interlocked.Read(ref lastPacketID);
            }

            set
            {
                Interlocked.Exchange(ref lastPacketID, value);
            }
        }

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="iMsgDispatcher">Диспетчер сообщений.</param>
        /// <param name="iCommunicator">Коммуникатор.</param>
        public StateAuthentication(IMsgDispatcher iMsgDispatcher, ITCommunicator iCommunicator)
            : base(iMsgDispatcher, iCommunicator)
        {
        }

        /// <summary>
        /// Получить имя состояния.
        /// </summary>
        /// <returns>Имя состояния.</returns>
        protected override TControllerState GetStateName()
        {
            return TControllerState.Authentication;
        }

        /// <summary>
        /// Обработать команду.
        /// </summary>
        /// <param name="parameters">Параметры метода.</param>
        public override void HandleCommand(object parameters)
        {
            HandleCmdParamObject HandleCmdParam = (HandleCmdParamObject)parameters;

            // Any reply counts as an answer, even one of an unexpected type, so InnerRun logs no
            // timeout for it. Only PacketAckExSr sets passed.
            this.answerReceived = true;

            string commandTypeName = HandleCmdParam.Packet.GetType().Name;

            // Packets are matched by their simple type name.
            if (commandTypeName == typeof(PacketAckExSr).Name)
            {
                PacketAckExSr Packet = (PacketAckExSr)HandleCmdParam.Packet;
                this.srvResponseCode = Packet.ConState;
                this.srvMessageID = Packet.MessageID;
                this.LastPacketID = Packet.IDLastPack;
                // passed is written after the values that PostDoneMessage reads.
                this.passed = true;
            }
            else
            {
                WriteErrorCommand(HandleCmdParam.Packet.GetType().Name);
            }

            lock (this.waitEventSync)
            {
                if (this.waitEvent != null)
                {
                    // Wakes InnerRun. The lock ensures the event is not set after FinalizeRun has
                    // closed it.
                    this.waitEvent.Set();
                }
            }
        }

        /// <summary>
        /// Выполнить внутренний метод запуска.
        /// </summary>
        protected override void InnerRun()
        {
            Logger.Write("Начат процесс аутентификации...");

            // Reset on each run so that an earlier success does not carry over.
            this.passed = false;

            if (!this.shouldStop)
            {
                // Cleared before sending; HandleCommand sets it true afterwards, and the
                // AutoResetEvent keeps the signal if the reply arrives before WaitOne.
                this.answerReceived = false;

                this.communicator.SendAuthentication(
                    TSettings.User, TSettings.Password);

                // Returns on a reply, a Stop or a timeout; answerReceived and shouldStop tell
                // these apart.
                this.waitEvent.WaitOne(TSettings.SrvAnswerTimeout, false);

                if (!this.answerReceived)
                {
                    this.WriteTimeoutError();
                }
            }

            if (this.passed)
            {
                Logger.Write(string.Format(AUTH_PROC_OK, this.LastPacketID));
            }
            else
            {
                // Also reached after a stop or a timeout. The failure is reported, and
                // PostDoneMessage still posts passed as false.
                ErrorHandler.Handle(new ApplicationException("TDM_3. Аутентификация не пройдена"));
            }
        }

        /// <summary>
        /// Отправить диспетчеру сообщение об окончании работы с результатом аутентификации.
        /// </summary>
        protected override void PostDoneMessage()
        {
            AuthenticationResult authenticationResult = new AuthenticationResult();
            authenticationResult.IsAuthenticationPassed = this.passed;
            authenticationResult.LastPacketID = this.LastPacketID;
            PostDoneMessage(authenticationResult);
        }
    }
}
