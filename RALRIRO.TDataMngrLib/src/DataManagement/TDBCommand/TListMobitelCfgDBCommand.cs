/*
 * Wraps the OnListMobitelConfig64 stored procedure as a reader command that returns the teletrack
 * configuration list. The constructor binds the command to the driver and fixes its type and name
 * once. Each InternalExecuteReader call attaches the connection, opens it and returns the driver's
 * reader to the caller.
 */
namespace RALRIRO.TDataMngrLib.DataManagement.TDBCommand
{
    using System.Data;
    using RALRIRO.SrvKernel.SrvCommand.Sending;
    using RALRIRO.SrvKernel.SrvDataBase;

    /// <summary>
    /// Команда получения списка конфигурации телетреков.
    /// </summary>
    internal class TListMobitelCfgDBCommand : TDbCommand
    {
        /// <summary>
        /// Имя процедуры.
        /// </summary>
        private const string PROC_NAME = "OnListMobitelConfig64";

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="connectionString">Строка соединения.</param>
        public TListMobitelCfgDBCommand(string connectionString)
            : base(connectionString)
        {
            // Set once here, so every execution reuses the same procedure call without parameters.
            db.SetNewCommand = this.MyDbCommand;
            db.CommandType(CommandType.StoredProcedure);
            db.CommandText(PROC_NAME);
        }


        /// <summary>
        /// Внутренний метод выполнения.
        /// 
        /// </summary>
        /// <returns>Объект чтения результатов выборки из БД.</returns>
        protected override object InternalExecuteReader()
        {
            db.CommandSqlConnection(Connection);
            db.CommandConnectionOpen();
            return  db.CommandExecuteReader();
        }
    }
}
