   /*
    * Gives the server's data layer two in-memory caches loaded from the database: teletrack
    * configurations and lost packet ranges. Loading methods take a command from _commandCache,
    * choose a MySQL or an MSSQL reader branch by DriverDb.TypeDataBaseUsing, close the connection
    * in finally, and report an ExecutionStatus. Each cache has its own static lock object; the
    * lookup methods take the same lock as the matching loader, so a reader waits for a full
    * reload. The caches start empty, so InitLocalCache and FillLostData must run before lookups
    * return anything. The overrides at the end hand the base class its buffer insert and transfer
    * commands.
    */
   namespace RALRIRO.TDataMngrLib.DataManagement
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    
    using MySql.Data.MySqlClient;
    using System.Data.SqlClient;

    using TDataMngrLib.DataManagement.Cache;
    using TDataMngrLib.DataManagement.TDBCommand;

    using SrvKernel.DataManagement;
    using SrvKernel.DataManagement.SrvDBCommand;

    using SrvKernel.SrvCommand;// MobitelCfg
    using RALRIRO.SrvKernel.SrvCommand.Sending;
    using RALRIRO.SrvKernel.Logging;
    using RALRIRO.SrvKernel.ErrorHandling;
    using RALRIRO.SrvKernel.SrvDataBase;
    using RALRIRO.SrvKernel.Util;
    using RALRIRO.Sockets.Srv;
    using RWLog;
    using RWLog.DriverDataBase;
   
   


    /// <summary>
    /// Класс доступа к данным телематического сервера
    /// </summary>
    internal class DataManager : BaseDataManager, IMethodsInspect
    {
        public DataManager(): base()
        {
            // Both caches start empty; lookups return false and lists are empty until
            // InitLocalCache and FillLostData have run.
            _mobitelsCfgCache = new CacheMobitelsCfg();
            _lostDataCache = new CacheLostData();
        }

        #region Поля класса
        /// <summary>
        /// The three lock objects are static, so all DataManager instances share them even though
        /// each instance has its own caches.
        /// </summary>
        private static object _syncObject = new object();
        /// <summary>
        /// Guards _mobitelsCfgCache; FillMobitelCfg holds it for the whole database read and
        /// refill.
        /// </summary>
        private static object _syncCfgMobitelObject = new object();
        /// <summary>
        /// Guards _lostDataCache; FillLostData holds it from Clear through the last row added.
        /// </summary>
        private static object _syncLostDataObject = new object();

        private const int MAX_ROW_COUNT = 100;

        private const string TELETRACK_CFG_DEBUG_INFO = 
            "Загружены из базы данных настройки телетрека DevIdShort: {0}; MobitelID: {1}; LastPacketID: {2}";
        /// <summary>
        /// Both connection messages get PASSWORD_MASK in the password slot, so the stored password
        /// is never formatted into a log or error text.
        /// </summary>
        private const string GOOD_SRVCONNECTION_CFG_DEBUG_INFO = 
            "Загружены из базы данных настройки подключения к телематическому серверу. \r\nСервер: {0}; Порт: {1}; Логин: {2}; Пароль: {3}";
        private const string BAD_SRVCONNECTION_CFG_DEBUG_INFO = 
            "В базе данных храняться некорректные настройки подключения к телематическому серверу. \r\nСервер: {0}; Порт: {1}; Логин: {2}; Пароль: {3} \r\nЭти настройки проигнорированы.";
        private const string PASSWORD_MASK = "****";

        private CacheMobitelsCfg _mobitelsCfgCache;
        private CacheLostData _lostDataCache;
        #endregion

        #region Методы класса
        /// <summary>
        /// Можно ли установить соединение с БД
        /// </summary>
        /// <returns>true - да, иначе - false</returns>
        public bool TryToConnect()
        {
            return PossibleToСonnect();
        }
        /// <summary>
        /// Проверить существует ли телетрек
        /// </summary>
        internal bool TeletrackExist(string devIdShort)
        {
            bool result = false;
            // Because FillMobitelCfg holds this lock across Clear and the refill loop, a lookup
            // never sees the cache half rebuilt.
            lock (_syncCfgMobitelObject)
            {
                result = _mobitelsCfgCache.TeletrackExist(devIdShort);
            }
            return result;
        }

        /// <summary>
        /// Получить ID телетрека
        /// </summary>
        internal bool TryGetMobitelID(string devIdShort, out int mobitelID)
        {
            bool result = false;
            lock (_syncCfgMobitelObject)
            {
                // On a miss the cache sets mobitelID to -1.
                result = _mobitelsCfgCache.TryGetMobitelID(devIdShort, out mobitelID);
            }
            return result;
        }


        /// <summary>
        /// Получить DevIdShort телетрека
        /// </summary>
        internal bool TryGetDevIdShort(int mobitelID, out string devIdShort)
        {
            bool result = false;
            lock (_syncCfgMobitelObject)
            {
                result = _mobitelsCfgCache.TryGetDevIdShort(mobitelID, out devIdShort);
            }
            return result;
        }


        internal List<MobitelCfg> GetMobitelsCfg()
        {
            List<MobitelCfg> mobitelsCfg;

            lock (_syncCfgMobitelObject)
            {
                // The returned list is a new one, so iterating it needs no lock.
                mobitelsCfg = _mobitelsCfgCache.GetMobitelsCfg();
            }

            return mobitelsCfg;
        }

        /// <summary>
        /// Получить Последний диапазон потерянных данных
        /// </summary>
        /// <param name="mobitelID">ID моблиного устройства</param>
        /// <param name="lostDataRange">Диаппозон поврежденных данных</param>
        /// <returns>true - если в кэше есть записи, иначе - false</returns>
        internal bool GetLastLostRange(int mobitelID, out LostDataRange lostDataRange)
        {
            bool result = false;

            lock (_syncLostDataObject)
            {
                // Picks the range with the largest BeginSrvPacketID for this device: with ranges
                // starting at 10, 40 and 25 for device 7, the one starting at 40 is returned. With
                // none, all fields are -1 and the result is false.
                result = _lostDataCache.GetLastRange(mobitelID, out lostDataRange);
            }

            return result;
        }

        /// <summary>
        /// Получить диапазоны потерянных данных
        /// </summary>
        /// <param name="mobitelID">ID моблиного устройства</param>
        /// <returns>Список диапазонов потерянных данных</returns>
        internal List<LostDataRange> GetLostRanges(int mobitelID)
        {
            List<LostDataRange> lostDataRanges;

            lock (_syncLostDataObject)
            {
                // Ranges come back sorted ascending by BeginSrvPacketID, oldest first.
                lostDataRanges = _lostDataCache.GetLostRanges(mobitelID);
            }

            return lostDataRanges;
        }

        /// <summary>
        /// Удалить диапазон потерянных данных в кэше
        /// </summary>
        /// <param name="mobitelId">ID моблиного устройства</param>
        /// <param name="beginSrvPacketID">Диапозон начала полученных данных с сервера</param>
        internal void RemoveLostRangeInCache(int mobitelID, long beginSrvPacketID)
        {
            lock (_syncLostDataObject)
            {
                // Only the in-memory row is removed; the database row is deleted separately
                // through DeleteLostRegion.
                _lostDataCache.RemoveRow(mobitelID, beginSrvPacketID);
            }
        }

        /// <summary>
        /// Количестов потерянных данных в кэше
        /// </summary>
        /// <returns>Количество записей</returns>
        internal int GetLostRangesCount()
        {
            int result = 0;

            lock (_syncLostDataObject)
            {
                // Counts rows for all devices together.
                result = _lostDataCache.GetRowsCount();
            }

            return result;
        }        

        /// <summary>
        /// Инициировать локальный кэш
        /// </summary>
        /// <returns>true - данные из кэша успешно получены, иначе - false</returns>
        internal bool InitLocalCache()
        {
            // Загружаем конфигурацию телетреков
            if (FillMobitelCfg() != ExecutionStatus.OK)
            {
                // Only the teletrack configurations are loaded here; the lost-data cache is filled
                // separately by FillLostData.
                ErrorHandler.Handle(new ApplicationException("TDM_20. Настройки телетреков не загружены"));
                return false;
            }

            return true;
        }
        /// <summary>
        /// Заполнить Кэш конфигурации телетреков
        /// </summary>
        private ExecutionStatus FillMobitelCfg()
        {
            MobitelCfg mobitelCfg = new MobitelCfg();
            
            // The lock covers the database query too, so cache lookups block until the read
            // finishes.
            lock (_syncCfgMobitelObject)
            {
                ISrvDbCommand command = _commandCache.GetDbCommand<TListMobitelCfgDBCommand>();

                ExecutionStatus result = ExecutionStatus.OK;

                try
                {
                    List<MobitelCfg> listMobitelCfg = new List<MobitelCfg>();

                    // These are two separate ifs, not if/else; with any other database type
                    // neither branch runs, the list stays empty, the result stays OK and the cache
                    // keeps its old contents.
                    if (DriverDb.TypeDataBaseUsing==(int)TypeDataBase.MySQL){
                    using (MySqlDataReader reader = (MySqlDataReader)command.ExecuteReader(ref result))
                    {
                        if ((result == ExecutionStatus.OK) && (reader != null))
                        {
                            while (reader.Read())
                            {
                                mobitelCfg.DevIdShort = reader.GetString("DevIdShort");
                                mobitelCfg.MobitelID = reader.GetInt32("MobitelID");
                                mobitelCfg.Is64 = reader.GetByte("Is64");
                                // Is64 chooses the column for LastPacketID: 0 reads LastPacketID,
                                // 1 reads LastPacketID64, and any other value sets it to 0.
                                if (mobitelCfg.Is64 == 0) {
                                    mobitelCfg.LastPacketID = reader.GetInt64("LastPacketID");
                                } else if (mobitelCfg.Is64 == 1) {
                                    mobitelCfg.LastPacketID = reader.GetInt64("LastPacketID64");
                                } else {
                                    mobitelCfg.LastPacketID = 0;
                                }
                                listMobitelCfg.Add(mobitelCfg);

                                Logger.Write(string.Format(TELETRACK_CFG_DEBUG_INFO,
                                    mobitelCfg.DevIdShort, mobitelCfg.MobitelID, mobitelCfg.LastPacketID));
                            }
                        }
                    }
                    }//end MySQL
                    if (DriverDb.TypeDataBaseUsing == (int)TypeDataBase.MSSQL)
                    {
                        using (SqlDataReader reader = (SqlDataReader)command.ExecuteReader(ref result))
                        {
                            if ((result == ExecutionStatus.OK) && (reader != null))
                            {
                                while (reader.Read())
                                {
                                    // SqlDataReader getters take a column ordinal, so each
                                    // column's index is looked up by name first.
                                    int index = reader.GetOrdinal("DevIdShort");
                                    mobitelCfg.DevIdShort = reader.GetString(index);

                                    index = reader.GetOrdinal("Is64");
                                    mobitelCfg.Is64 = reader.GetByte(index);

                                    index = reader.GetOrdinal("MobitelID");
                                    mobitelCfg.MobitelID = reader.GetInt32(index);

                                    if (mobitelCfg.Is64 == 0)
                                    {
                                        index = reader.GetOrdinal("LastPacketID");
                                        mobitelCfg.LastPacketID = reader.GetInt64(index);
                                    }
                                    else if (mobitelCfg.Is64 == 1)
                                    {
                                        index = reader.GetOrdinal("LastPacketID64");
                                        mobitelCfg.LastPacketID = reader.GetInt64(index);
                                    }
                                    else
                                    {
                                        mobitelCfg.LastPacketID = 0;
                                    }
                                    listMobitelCfg.Add(mobitelCfg);

                                    Logger.Write(string.Format(TELETRACK_CFG_DEBUG_INFO,
                                        mobitelCfg.DevIdShort, mobitelCfg.MobitelID, mobitelCfg.LastPacketID));
                                }
                            }
                        }
                    }//end MSSQL
                    // The cache is replaced only if at least one row was read; an empty result or
                    // a failed query keeps the previous configurations. Because Clear runs only
                    // after reading ends, an exception thrown during the read leaves the cache
                    // untouched.
                    if (listMobitelCfg.Count > 0)
                    {
                        _mobitelsCfgCache.Clear();

                        foreach (MobitelCfg tmpCfg in listMobitelCfg)
                        {
                            // AddRow enforces one entry per key: if two rows share a DevIdShort,
                            // the later row wins and the earlier MobitelID disappears, and rows
                            // with an empty DevIdShort are not stored.
                            _mobitelsCfgCache.AddRow(tmpCfg);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception here gives Error, while GetSrvConnectionCfg and FillLostData
                    // report Objectless for the same case.
                    result = ExecutionStatus.Error;
                    ErrorHandler.Handle(ex);
                }
                finally
                {
                    // The connection is closed on both success and failure.
                    command.CloseConnection();
                }

                return result;
            }
        }

        /// <summary>
        /// Получить настройки подключения к телематическому серверу
        /// </summary>
        /// <param name="cfg">Настройки подключения</param>
        /// <returns>Код ошибки при выполнении запроса</returns>
        internal ExecutionStatus GetSrvConnectionCfg(ref SrvConnectionSettings cfg)
        {
            // In the shown code only this method uses _syncObject, so it does not block the cache
            // lookups.
            lock (_syncObject)
            {
                ISrvDbCommand command = _commandCache.GetDbCommand<TOnlineCfgDBCommand>();

                ExecutionStatus result = ExecutionStatus.OK;

                try
                {
                    if (DriverDb.TypeDataBaseUsing==(int)TypeDataBase.MySQL){
                    using (MySqlDataReader reader = (MySqlDataReader)command.ExecuteReader(ref result))
                    {
                        if ((result == ExecutionStatus.OK) && (reader != null))
                        {

                            if (reader.Read())
                            {
                                SrvConnectionSettings tmpCfg;

                                // Defaults used when a column is NULL: an empty host or user, or
                                // port -1, then fails the check below.
                                tmpCfg.Host = "";
                                tmpCfg.Port = -1;
                                tmpCfg.User = "";
                                tmpCfg.Password = "";

                                // Config telematics server IP
                                if (!reader.IsDBNull(reader.GetOrdinal("A1")))
                                {
                                    tmpCfg.Host = reader.GetString("A1");
                                }
                                // Config telematics server port
                                if (!reader.IsDBNull(reader.GetOrdinal("A2")))
                                {
                                    tmpCfg.Port = reader.GetInt32("A2");
                                }
                                // Config telematics server login
                                if (!reader.IsDBNull(reader.GetOrdinal("A3")))
                                {
                                    tmpCfg.User = reader.GetString("A3");
                                }
                                // Config telematics server password
                                if (!reader.IsDBNull(reader.GetOrdinal("A4")))
                                {
                                    tmpCfg.Password = reader.GetString("A4");
                                }

                                // Host and user must be non-empty and the port must pass
                                // TcpIP.ValidateTcpPort, while the password may be empty. On
                                // failure a warning is raised, cfg keeps the caller's values and
                                // the result stays OK.
                                if (!string.IsNullOrEmpty(tmpCfg.Host) &&
                                    TcpIP.ValidateTcpPort(tmpCfg.Port) &&
                                    !string.IsNullOrEmpty(tmpCfg.User))
                                {
                                    cfg.Host = tmpCfg.Host;
                                    cfg.Port = tmpCfg.Port;
                                    cfg.User = tmpCfg.User;
                                    cfg.Password = tmpCfg.Password;

                                    Logger.Write(string.Format(GOOD_SRVCONNECTION_CFG_DEBUG_INFO,
                                        cfg.Host, cfg.Port, cfg.User, PASSWORD_MASK));
                                }
                                else
                                {
                                    ErrorHandler.Handle(
                                        new ApplicationException(string.Format(
                                            BAD_SRVCONNECTION_CFG_DEBUG_INFO,
                                            tmpCfg.Host, tmpCfg.Port, tmpCfg.User, PASSWORD_MASK)),
                                        ErrorLevel.Warning);
                                }
                            }
                            else
                            {
                                // With no row at all, cfg is left unchanged and Objectless is
                                // returned.
                                result = ExecutionStatus.Objectless;
                            }
                        }
                    }
                    }//end MySQL
                   if (DriverDb.TypeDataBaseUsing==(int)TypeDataBase.MSSQL){
                       using (SqlDataReader reader = (SqlDataReader)command.ExecuteReader(ref result))
                       {
                           if ((result == ExecutionStatus.OK) && (reader != null))
                           {
                               if (reader.Read())
                               {

                                   SrvConnectionSettings tmpCfg;
                                   tmpCfg.Host = "";
                                   tmpCfg.Port = -1;
                                   tmpCfg.User = "";
                                   tmpCfg.Password = "";
                                   int index = 0;

                                   // Config telematics server IP
                                   if (!reader.IsDBNull(reader.GetOrdinal("A1")))
                                   {
                                       index = reader.GetOrdinal("A1");
                                       // MSSQL values pass through DeleteSpace, so " srv " becomes
                                       // "srv"; the MySQL branch uses values as stored.
                                       tmpCfg.Host = DeleteSpace(reader.GetString(index));
                                   }
                                   // Config telematics server port
                                   if (!reader.IsDBNull(reader.GetOrdinal("A2")))
                                   {
                                       index = reader.GetOrdinal("A2");
                                       // The MSSQL port is read as text and converted; text that
                                       // is not a number makes Convert.ToInt32 throw, which the
                                       // catch below turns into Objectless.
                                       string tmp = DeleteSpace(reader.GetString(index));
                                       tmpCfg.Port = Convert.ToInt32(tmp);
                                   }
                                   // Config telematics server login
                                   if (!reader.IsDBNull(reader.GetOrdinal("A3")))
                                   {
                                       index = reader.GetOrdinal("A3");
                                       tmpCfg.User = DeleteSpace(reader.GetString(index));
                                   }
                                   // Config telematics server password
                                   if (!reader.IsDBNull(reader.GetOrdinal("A4")))
                                   {
                                       index = reader.GetOrdinal("A4");
                                       tmpCfg.Password = DeleteSpace(reader.GetString(index));
                                   }

                                   if (!string.IsNullOrEmpty(tmpCfg.Host) &&
                                       TcpIP.ValidateTcpPort(tmpCfg.Port) &&
                                       !string.IsNullOrEmpty(tmpCfg.User))
                                   {
                                       cfg.Host = tmpCfg.Host;
                                       cfg.Port = tmpCfg.Port;
                                       cfg.User = tmpCfg.User;
                                       cfg.Password = tmpCfg.Password;

                                       Logger.Write(string.Format(GOOD_SRVCONNECTION_CFG_DEBUG_INFO,
                                           cfg.Host, cfg.Port, cfg.User, PASSWORD_MASK));
                                   }
                                   else
                                   {
                                       ErrorHandler.Handle(
                                           new ApplicationException(string.Format(
                                               BAD_SRVCONNECTION_CFG_DEBUG_INFO,
                                               tmpCfg.Host, tmpCfg.Port, tmpCfg.User, PASSWORD_MASK)),
                                           ErrorLevel.Warning);
                                   }
                               }
                               else
                               {
                                   result = ExecutionStatus.Objectless;
                               }
                           }
                       }
                   }
                }
                catch (Exception ex)
                {
                    // Any exception, including a bad port conversion, gives Objectless and leaves
                    // cfg as far as it was assigned.
                    result = ExecutionStatus.Objectless;
                    ErrorHandler.Handle(ex);
                }
                finally
                {
                    command.CloseConnection();
                }

                return result;
            }
        }

        /// <summary>
        /// Removes only the ' ' character, so "a b c" becomes "abc", while tabs and other
        /// whitespace stay.
        /// </summary>
        private string  DeleteSpace(string str)
        {
            string s="";
            for (int i = 0; i < str.Length;i++ )
            {
                if (str[i]!=' '){s+=str[i];}
            }

            return s;
            
        }
        /// <summary>
        /// Заполнить кэш поврежденных пакетов данных
        /// </summary>
        internal ExecutionStatus FillLostData()
        {
            // The lock is held through Clear, the query and all inserts, so GetLostRanges and
            // GetLastLostRange see either the old state or the full reload.
            lock (_syncLostDataObject)
            {
                // The cache is cleared before the query, so a failed or empty read leaves it
                // empty, unlike FillMobitelCfg, which keeps its previous contents.
                _lostDataCache.Clear();

                ISrvDbCommand command = _commandCache.GetDbCommand<TLostDataListDBCommand>();

                ExecutionStatus result = ExecutionStatus.OK;
                
                try
                {
                    if (DriverDb.TypeDataBaseUsing==(int)TypeDataBase.MySQL){
                    using (MySqlDataReader reader = (MySqlDataReader)command.ExecuteReader(ref result))
                    {
                        if ((result == ExecutionStatus.OK) && (reader != null))
                        {
                            LostDataRange lostDataRange;

                            while (reader.Read())
                            {
                                lostDataRange.MobitelID = reader.GetInt32("Mobitel_ID");
                                lostDataRange.BeginSrvPacketID = reader.GetInt64("Begin_SrvPacketID");
                                lostDataRange.EndSrvPacketID = reader.GetInt64("End_SrvPacketID");

                                // AddRow replaces any row with the same MobitelID and
                                // BeginSrvPacketID, so a duplicate row in the result keeps the
                                // last EndSrvPacketID.
                                _lostDataCache.AddRow(lostDataRange);
                            }
                        }
                    }
                    }
                    if (DriverDb.TypeDataBaseUsing==(int)TypeDataBase.MSSQL){
                        using (SqlDataReader reader = (SqlDataReader)command.ExecuteReader(ref result))
                        {
                            if ((result == ExecutionStatus.OK) && (reader != null))
                            {
                                LostDataRange lostDataRange;
                                int index=0;

                                while (reader.Read())
                                {
                                    index = reader.GetOrdinal("Mobitel_ID");
                                    lostDataRange.MobitelID = reader.GetInt32(index);
                                    index = reader.GetOrdinal("Begin_SrvPacketID");
                                    lostDataRange.BeginSrvPacketID = reader.GetInt64(index);
                                    index = reader.GetOrdinal("End_SrvPacketID");
                                    lostDataRange.EndSrvPacketID = reader.GetInt64(index);

                                    _lostDataCache.AddRow(lostDataRange);
                                }
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Ranges added before the exception stay in the cache.
                    result = ExecutionStatus.Objectless;
                    ErrorHandler.Handle(ex);
                }
                finally
                {
                    command.CloseConnection();
                }

                return result;

            }
        }
       

        /// <summary>
        /// The base class gets its buffer insert and transfer commands through these overrides;
        /// each takes a command of the named type from _commandCache.
        /// </summary>
        protected override ISrvDbCommand GetInsertDataInBufferDBCommand()
        {
            return _commandCache.GetDbCommand<TInsertDataInBufferDBCommand>();
        }

        protected override ISrvDbCommand GetInsertDataInBuffer64DBCommand()
        {
            return _commandCache.GetDbCommand<TInsertDataInBuffer64DBCommand>();
        }

        protected override ISrvDbCommand GetTransferBufferDBCommand()
        {
            return _commandCache.GetDbCommand<TTransferBufferDBCommand>();
        }

        protected override ISrvDbCommand GetTransferBuffer64DBCommand()
        {
            return _commandCache.GetDbCommand<TTransferBuffer64DBCommand>();
        }

        /// <summary>
        /// Удалить потерянный диапозон
        /// </summary>
        /// <param name="mobitelID">ID моблиного устройства</param>
        /// <param name="beginSrvPacketID">Диапозон начала полученных данных с сервера</param>
        internal ExecutionStatus DeleteLostRegion(int mobitelID, 
            Int64 beginSrvPacketID)
        {
            // Удаляем диапазон потерянных данных из БД
            ISrvDbCommand dbCommand = _commandCache.GetDbCommand<TLostDataDelDBCommand>();

            // Удаляем данные из выделенных регионов
            dbCommand.Init(new object[] { mobitelID, beginSrvPacketID });

            // Only the database is touched here; the cached range stays until
            // RemoveLostRangeInCache is called with the same MobitelID and BeginSrvPacketID.
            return dbCommand.Execute();
        }
        #endregion

    }
}
