/*
 * Asks the server to resend packets the local database is missing, one teletrack at a time.
 * InnerRun walks the configuration list from the data manager. For each device whose stored
 * LastPacketID is below LastSrvPacketID, it sends a query for that range and waits for a reply.
 * HandleCommand, on the receiving thread, checks that a PacketResult reply belongs to the device
 * just queried, passes its records to InsertQueryDataGpsCommand, and then wakes the run. A
 * timeout, a Stop or a reply for the wrong device ends the walk. LastSrvPacketID must be set
 * before Run.
 */
namespace RALRIRO.TDataMngrLib.State
{
    using System;
    using System.Text;
    using RALRIRO.Protocol.Online;
    using RALRIRO.Sockets.Connection;
    using RALRIRO.SrvKernel.ErrorHandling;
    using RALRIRO.SrvKernel.SrvCommand;
    using RALRIRO.SrvKernel.SrvSystem.Messages;
    using RALRIRO.TDataMngrLib.Communication;
    using RALRIRO.TDataMngrLib.DataManagement;
    using RALRIRO.TDataMngrLib.TSrvCommand;

    /// <summary>
    /// Состояние выполнения запросов о доставке последних посланных на сервер пакетов.
    /// </summary>
    internal class StateQueryLastPackets : AbstractCtrlState
    {
        #region Поля

        /// <summary>
        /// Менеджер данных.
        /// </summary>
        private DataManager dataManager;

        /// <summary>
        /// Номер последнего пакета на сервере.
        /// </summary>
        private long lastSrvPacketID;

        /// <summary>
        /// Диапазон отсутствующих данных текущего телетрека.
        /// </summary>
        private LostDataRange currentLostDataRange;

        /// <summary>
        /// Сокращенный текущий идентификатор устройства.
        /// </summary>
        private string currentDevIdShort;

        /// <summary>
        /// Синхронизирующий объект.
        /// </summary>
        private static volatile object syncObject = new object();

        #endregion

        #region Свойства

        /// <summary>
        /// Номер последнего пакета в пакете ОТВЕТ ОТ СЕРВЕРА.
        /// </summary>
        public long LastSrvPacketID
        {
            get
            {
                // Interlocked keeps the 64-bit value whole on 32-bit platforms, since it can be
                // set by another thread.
                return System.Threading.Interlocked.Read(ref this.lastSrvPacketID);
            }

            set
            {
                System.Threading.Interlocked.Exchange(ref this.lastSrvPacketID, value);
            }
        }

        #endregion

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="iMsgDispatcher">Диспетчер сообщений.</param>
        /// <param name="communicator">Коммуникатор.</param>
        /// <param name="dataManager">Менеджер данных.</param>
        public StateQueryLastPackets(IMsgDispatcher iMsgDispatcher, ITCommunicator communicator, DataManager dataManager)
            : base(iMsgDispatcher, communicator)
        {
            this.dataManager = dataManager;
        }

        #region Закрытые методы

        /// <summary>
        /// Получить имя состояния.
        /// </summary>
        /// <returns>Имя состояния.</returns>
        protected override TControllerState GetStateName()
        {
            return TControllerState.QueryLastPackets;
        }
        /// <summary>
        /// Выполнить внутренний метод запуска.
        /// </summary>
        protected override void InnerRun()
        {
            // Выполняем цикл по конфигурации телетреков.
            foreach (MobitelCfg mobitelCfgRow in this.dataManager.GetMobitelsCfg())
            {
                // Example: with LastSrvPacketID 500 and a stored LastPacketID of 420, the range
                // 420 to 500 is queried. A device already at 500 or beyond is skipped.
                if (this.LastSrvPacketID > mobitelCfgRow.LastPacketID)
                {
                    // Необходимо запрашивать данные.
                    if (this.shouldStop)
                    {
                        // Checked only before a new query. A stop set by a mismatch in
                        // HandlePacketResult therefore takes effect at the next device that needs
                        // data.
                        break;
                    }

                    // The lock is static, so writing the current device and range here is
                    // serialised with HandlePacketResult reading them, across all instances.
                    lock (StateQueryLastPackets.syncObject)
                    {
                        this.SendQuery(mobitelCfgRow);
                    }

                    // Returns on a reply, a Stop or a timeout; answerReceived marks the reply
                    // case.
                    this.waitEvent.WaitOne(TSettings.SrvAnswerTimeout, false);
                    if (!this.answerReceived)
                    {
                        WriteTimeoutError();
                        // One unanswered query ends the whole walk, and the remaining devices are
                        // not queried in this run.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Отправить запрос о доставке последних посланных на сервер пакетов.
        /// </summary>
        /// <param name="mobitelCfgRow">Строка конфигурации телетрека.</param>
        private void SendQuery(MobitelCfg mobitelCfgRow)
        {
            // Cleared before the send so that only a reply arriving after this point sets it.
            this.answerReceived = false;

            this.currentLostDataRange.MobitelID = mobitelCfgRow.MobitelID;
            this.currentLostDataRange.BeginSrvPacketID = mobitelCfgRow.LastPacketID;
            this.currentLostDataRange.EndSrvPacketID = this.LastSrvPacketID;

            this.currentDevIdShort = mobitelCfgRow.DevIdShort;

            // The range sent runs from the device's last stored packet to the server's last
            // packet, the same values recorded in currentLostDataRange above.
            this.communicator.SendQuery(mobitelCfgRow.DevIdShort, mobitelCfgRow.LastPacketID, this.LastSrvPacketID);
        }
        /// <summary>
        /// Обработать команду.
        /// </summary>
        /// <param name="parameters">Параметры метода.</param>
        public override void HandleCommand(object parameters)
        {
            HandleCmdParamObject HandleCmdParam = (HandleCmdParamObject)parameters;

            string commandTypeName = HandleCmdParam.Packet.GetType().Name;

            // Any reply type counts as an answer, but only PacketResult is processed.
            this.answerReceived = true;

            if (commandTypeName == typeof(PacketResult).Name)
            {
                lock (StateQueryLastPackets.syncObject)
                {
                    // Runs under the same lock as SendQuery, so the current device and range
                    // cannot change during handling. The insert finishes before the event below is
                    // set, so the run waits for it.
                    this.HandlePacketResult(HandleCmdParam.Packet as PacketResult, HandleCmdParam.ConnectionCtx);
                }
            }
            else
            {
                WriteErrorCommand(commandTypeName);
            }

            lock (this.waitEventSync)
            {
                if (this.waitEvent != null)
                {
                    this.waitEvent.Set();
                }
            }
        }

        /// <summary>
        /// Обработать команду PacketResult.
        /// </summary>
        /// <param name="packet">Пакет с результатом запроса.</param>
        /// <param name="connectionContext">Контекст соединения.</param>
        private void HandlePacketResult(PacketResult packet, ConnectionInfo connectionContext)
        {
            // The device short ID is recovered by reading the bytes of MessageID as ASCII
            // characters, one per byte, in BitConverter's machine byte order. It is then compared
            // with the ID of the device just queried.
            string devIdShort =
                Encoding.ASCII.GetString(BitConverter.GetBytes(packet.MessageID));
            
            WriteDebugSendQueryAnswer(devIdShort);            
            
            if (devIdShort == this.currentDevIdShort)
            {
                // An empty result inserts nothing.
                if (packet.res_query.Count > 0)
                {
                    // Records are inserted under the MobitelID of the current query, not an ID
                    // taken from the packet.
                    ISrvCommand command = new InsertQueryDataGpsCommand(this.dataManager,
                       connectionContext, packet.res_query, this.currentLostDataRange.MobitelID, this.currentDevIdShort);        
                    command.Execute();
                }
            }
            else
            {
                ErrorHandler.Handle(
                    new ApplicationException(string.Format(
                    "TDM_16. Рассинхронизация: на запрос вернуть последние пакеты телетрека {0} (диапазон с {1} по {2}) пришли данные телетрека {3}",
                   this.currentDevIdShort, this.currentLostDataRange.BeginSrvPacketID, this.currentLostDataRange.EndSrvPacketID, devIdShort)));

                // Ends the walk after this reply. No timeout message follows, because
                // answerReceived is already true.
                this.shouldStop = true;
            }
        }

        #endregion
    }
}
