// Stand-in for the maker's data access library (RALRIRO.SrvKernel.DataManagement), written from
// its callers in this project: only the members that they call.
namespace RALRIRO.SrvKernel.DataManagement.SrvDBCommand
{
    using System;
    using System.Data.Common;
    using System.Data.SqlClient;
    using MySql.Data.MySqlClient;
    using RALRIRO.SrvKernel.ErrorHandling;
    using RALRIRO.SrvKernel.SrvCommand.Sending;
    using RALRIRO.SrvKernel.SrvDataBase;
    using RWLog.DriverDataBase;

    /// <summary>
    /// Команда к базе данных.
    /// </summary>
    public interface ISrvDbCommand
    {
        void Init(params object[] initObjects);

        ExecutionStatus Execute();

        object ExecuteReader(ref ExecutionStatus status);

        void CloseConnection();
    }

    /// <summary>
    /// Команда к базе данных со своим соединением; поставщик выбирает DriverDb.TypeDataBaseUsing.
    /// </summary>
    public class SrvDbCommand : ISrvDbCommand
    {
        /// <summary>
        /// Драйвер, работающий с командой MyDbCommand.
        /// </summary>
        protected DriverDb db = new DriverDb();

        protected SrvDbCommand()
        {
        }

        public SrvDbCommand(string connectionString)
        {
            this.Connection = CreateConnection(connectionString);
            this.MyDbCommand = this.Connection.CreateCommand();
        }

        /// <summary>
        /// Соединение с базой данных.
        /// </summary>
        protected DbConnection Connection { get; private set; }

        /// <summary>
        /// Команда поставщика базы данных.
        /// </summary>
        protected DbCommand MyDbCommand { get; private set; }

        public virtual void Init(params object[] initObjects)
        {
        }

        public ExecutionStatus Execute()
        {
            try
            {
                return this.InternalExecute();
            }
            catch (Exception ex)
            {
                ErrorHandler.Handle(ex);
                return ExecutionStatus.Error;
            }
        }

        public object ExecuteReader(ref ExecutionStatus status)
        {
            try
            {
                return this.InternalExecuteReader();
            }
            catch (Exception ex)
            {
                ErrorHandler.Handle(ex);
                status = ExecutionStatus.Error;
                return null;
            }
        }

        public void CloseConnection()
        {
            if (this.Connection != null)
            {
                this.Connection.Close();
            }
        }

        protected virtual ExecutionStatus InternalExecute()
        {
            throw new NotSupportedException(GetType().Name + " не выполняет запросы без выборки.");
        }

        protected virtual object InternalExecuteReader()
        {
            throw new NotSupportedException(GetType().Name + " не выполняет запросы с выборкой.");
        }

        /// <summary>
        /// Нужно ли выполнять запрос, если операция Init окончилась неудачно.
        /// </summary>
        protected internal virtual bool NeedExecuteAfterFailure()
        {
            return true;
        }

        /// <summary>
        /// Создать соединение поставщика, выбранного DriverDb.TypeDataBaseUsing.
        /// </summary>
        internal static DbConnection CreateConnection(string connectionString)
        {
            if (DriverDb.TypeDataBaseUsing == (int)TypeDataBase.MSSQL)
            {
                return new SqlConnection(connectionString);
            }

            return new MySqlConnection(connectionString);
        }
    }
}

namespace RALRIRO.SrvKernel.DataManagement
{
    using System;
    using System.Collections.Generic;
    using RALRIRO.SrvKernel.DataManagement.SrvDBCommand;
    using RALRIRO.SrvKernel.ErrorHandling;
    using RALRIRO.SrvKernel.SrvCommand.Sending;

    /// <summary>
    /// Кэш команд к базе данных: каждая команда создается один раз со строкой соединения.
    /// </summary>
    public class DbCommandCache
    {
        private readonly string connectionString;
        private readonly Dictionary<Type, ISrvDbCommand> commands = new Dictionary<Type, ISrvDbCommand>();

        public DbCommandCache(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public T GetDbCommand<T>() where T : ISrvDbCommand
        {
            lock (this.commands)
            {
                ISrvDbCommand command;
                if (!this.commands.TryGetValue(typeof(T), out command))
                {
                    command = (ISrvDbCommand)Activator.CreateInstance(typeof(T), this.connectionString);
                    this.commands.Add(typeof(T), command);
                }

                return (T)command;
            }
        }
    }

    /// <summary>
    /// Базовый класс доступа к данным.
    /// </summary>
    public abstract class BaseDataManager
    {
        /// <summary>
        /// Вставки в буферные таблицы идут по одной: процедура переноса очищает весь буфер.
        /// </summary>
        private static readonly object syncBuffer = new object();

        protected DbCommandCache _commandCache;

        protected BaseDataManager()
        {
            this._commandCache = new DbCommandCache(ConnectionString);
        }

        /// <summary>
        /// Строка соединения с базой данных для создаваемых менеджеров данных.
        /// </summary>
        public static string ConnectionString { get; set; }

        /// <summary>
        /// Вставить строки значений в буфер datagpsbuffer_on и перенести их процедурой переноса.
        /// </summary>
        public ExecutionStatus InsertDataInBuffer(string[] rows)
        {
            return InsertInBuffer(GetInsertDataInBufferDBCommand(), GetTransferBufferDBCommand(), rows);
        }

        /// <summary>
        /// Вставить строки значений в буфер datagpsbuffer_on64 и перенести их процедурой переноса.
        /// </summary>
        public ExecutionStatus InsertDataInBuffer64(string[] rows)
        {
            return InsertInBuffer(GetInsertDataInBuffer64DBCommand(), GetTransferBuffer64DBCommand(), rows);
        }

        /// <summary>
        /// Можно ли установить соединение с БД.
        /// </summary>
        protected bool PossibleToСonnect()
        {
            try
            {
                using (var connection = SrvDbCommand.CreateConnection(ConnectionString))
                {
                    connection.Open();
                }

                return true;
            }
            catch (Exception ex)
            {
                ErrorHandler.Handle(ex);
                return false;
            }
        }

        protected abstract ISrvDbCommand GetInsertDataInBufferDBCommand();

        protected abstract ISrvDbCommand GetInsertDataInBuffer64DBCommand();

        protected abstract ISrvDbCommand GetTransferBufferDBCommand();

        protected abstract ISrvDbCommand GetTransferBuffer64DBCommand();

        private static ExecutionStatus InsertInBuffer(ISrvDbCommand insert, ISrvDbCommand transfer, string[] rows)
        {
            lock (syncBuffer)
            {
                try
                {
                    try
                    {
                        insert.Init(new object[] { rows });
                    }
                    catch (Exception ex)
                    {
                        ErrorHandler.Handle(ex);
                        if (!((SrvDbCommand)insert).NeedExecuteAfterFailure())
                        {
                            return ExecutionStatus.Error;
                        }
                    }

                    ExecutionStatus result = insert.Execute();
                    if (result != ExecutionStatus.Error)
                    {
                        result = transfer.Execute();
                    }

                    return result;
                }
                finally
                {
                    insert.CloseConnection();
                    transfer.CloseConnection();
                }
            }
        }
    }
}
