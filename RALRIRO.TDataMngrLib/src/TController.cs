namespace RALRIRO.TDataMngrLib
{
    using System;
    using System.Net.Sockets;
    using System.Threading;
    using RALRIRO.SrvKernel.DataManagement;
    using RALRIRO.SrvKernel.ErrorHandling;
    using RALRIRO.SrvKernel.SrvCommand.Sending;
    using RALRIRO.SrvKernel.SrvSystem.Messages;
    using RALRIRO.TDataMngrLib.Communication;
    using RALRIRO.TDataMngrLib.DataManagement;
    using RALRIRO.TDataMngrLib.State;
    using TransitServisLib;

    /// <summary>
    /// Контроллер: запускает менеджер данных, коммуникатор и состояния
    /// Authentication -> QueryLastPackets -> Idle, передает активному состоянию пакеты сервера.
    /// </summary>
    internal class TController : IMsgDispatcher
    {
        /// <summary>
        /// Как часто повторять остановку состояния, пока его поток не завершится, мс.
        /// </summary>
        private const int STOP_RETRY_TIMEOUT = 100;

        private readonly object syncObject = new object();

        private DataManager dataManager;

        private TCommunicator communicator;

        /// <summary>
        /// Активное состояние.
        /// </summary>
        private volatile ICtrlState activeState;

        /// <summary>
        /// Поток активного состояния.
        /// </summary>
        private Thread stateThread;

        /// <summary>
        /// Остановлен ли контроллер.
        /// </summary>
        private bool stopping;

        /// <summary>
        /// Запустить: проверить БД, прочитать настройки сервера, загрузить кэши, подключиться
        /// к серверу и начать аутентификацию.
        /// </summary>
        /// <param name="connectionString">Строка соединения с БД.</param>
        /// <returns>false, если работа невозможна: нет БД, настроек сервера или соединения с ним.</returns>
        public bool Start(string connectionString)
        {
            BaseDataManager.ConnectionString = connectionString;
            this.dataManager = new DataManager();

            if (!this.dataManager.TryToConnect())
            {
                ErrorHandler.Handle(new ApplicationException("Нет соединения с базой данных."));
                return false;
            }

            SrvConnectionSettings cfg = new SrvConnectionSettings();
            if (this.dataManager.GetSrvConnectionCfg(ref cfg) != ExecutionStatus.OK || string.IsNullOrEmpty(cfg.Host))
            {
                ErrorHandler.Handle(new ApplicationException("Нет настроек подключения к телематическому серверу, данные не запрашиваются."));
                return false;
            }

            TSettings.Host = cfg.Host;
            TSettings.Port = cfg.Port;
            TSettings.User = cfg.User;
            TSettings.Password = cfg.Password;

            if (!this.dataManager.InitLocalCache())
            {
                return false;
            }

            this.dataManager.FillLostData();

            this.communicator = new TCommunicator();
            this.communicator.PacketFromSrv += this.HandlePacketFromSrv;
            try
            {
                this.communicator.Connect();
            }
            catch (SocketException ex)
            {
                ErrorHandler.Handle(ex);
                return false;
            }

            lock (this.syncObject)
            {
                this.RunState(new StateAuthentication(this, this.communicator));
            }

            return true;
        }

        /// <summary>
        /// Остановить активное состояние и закрыть соединение с сервером.
        /// </summary>
        public void Stop()
        {
            ICtrlState state;
            Thread thread;
            lock (this.syncObject)
            {
                this.stopping = true;
                state = this.activeState;
                thread = this.stateThread;
            }

            if (state != null)
            {
                // Состояние сбрасывает флаг остановки в начале Run, поэтому остановка повторяется.
                do
                {
                    state.Stop();
                }
                while (!thread.Join(STOP_RETRY_TIMEOUT));
            }

            if (this.communicator != null)
            {
                this.communicator.Close();
            }
        }

        /// <summary>
        /// Принять сообщение состояния об окончании работы и запустить следующее состояние.
        /// </summary>
        public void Post(MessageSpec message)
        {
            ICtrlState sender = (ICtrlState)message.Sender;

            lock (this.syncObject)
            {
                if (this.stopping || sender.StateName == TControllerState.Idle)
                {
                    return;
                }

                ICtrlState next = new StateIdle(this);

                if (sender.StateName == TControllerState.Authentication)
                {
                    AuthenticationResult result = (AuthenticationResult)message.Params;
                    if (result.IsAuthenticationPassed && sender.SrvResponseCode == 0)
                    {
                        StateQueryLastPackets query = new StateQueryLastPackets(this, this.communicator, this.dataManager);
                        query.LastSrvPacketID = result.LastPacketID;
                        next = query;
                    }
                    else if (result.IsAuthenticationPassed)
                    {
                        ErrorHandler.Handle(new ApplicationException(string.Format(
                            "Сервер отклонил аутентификацию, код ответа {0}; данные не запрашиваются.", sender.SrvResponseCode)));
                    }
                }

                this.RunState(next);
            }
        }

        /// <summary>
        /// Передать пакет сервера активному состоянию.
        /// </summary>
        private void HandlePacketFromSrv(IPacket packet)
        {
            ICtrlState state = this.activeState;
            if (state != null)
            {
                HandleCmdParamObject parameters = new HandleCmdParamObject();
                parameters.Packet = packet;
                parameters.ConnectionCtx = this.communicator.ConnectionCtx;
                state.HandleCommand(parameters);
            }
        }

        /// <summary>
        /// Запустить состояние в своем потоке.
        /// </summary>
        private void RunState(ICtrlState state)
        {
            this.activeState = state;
            this.stateThread = new Thread(state.Run);
            this.stateThread.IsBackground = true;
            this.stateThread.Name = state.StateName.ToString();
            this.stateThread.Start();
        }
    }
}
