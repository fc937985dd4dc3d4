/*
 * Runs the OnTransferBuffer64 stored procedure for the 64-bit device buffer. The procedure name
 * and command type are fixed once in the constructor, with no parameters. Each InternalExecute
 * call opens the connection and executes the procedure without reading results.
 */
namespace RALRIRO.TDataMngrLib.DataManagement.TDBCommand
{
    using System.Data;
    using RALRIRO.SrvKernel.SrvCommand.Sending;
    using RALRIRO.SrvKernel.SrvDataBase;

    /// <summary>
    /// Команда переноса пересланных данных из буферной таблицы во вторичную таблицу для 64-битных устройств.
    /// </summary>
    internal class TTransferBuffer64DBCommand : TDbCommand
    {
        /// <summary>
        /// Имя процедуры.
        /// </summary>
        private const string PROC_NAME = "OnTransferBuffer64";

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="connectionString">Строка соединения.</param>
        public TTransferBuffer64DBCommand(string connectionString)
            : base(connectionString)
        {
            // Bound once here, so every execution reuses the same parameterless procedure call.
            db.SetNewCommand = this.MyDbCommand;
            db.CommandType(CommandType.StoredProcedure);
            db.CommandText(PROC_NAME);
        }

       
        /// <summary>
        /// Внутренний метод выполнения.
        /// 
        /// </summary>
        /// <returns>Код успешности выполнения операции в БД.</returns>
        protected override ExecutionStatus InternalExecute()
        {
            db.CommandSqlConnection(Connection);
            db.CommandConnectionOpen();
            // NoError is returned whenever the call completes; a failure propagates as an
            // exception.
            db.CommandExecuteNonQuery();
            return ExecutionStatus.NoError;
        }
    }
}
