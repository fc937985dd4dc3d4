/*
 * Runs the OnTransferBuffer stored procedure for the buffer of non-64-bit data. The constructor
 * picks the procedure name for the active database type, clears any parameters and fixes the
 * command. Each InternalExecute call opens the connection and executes the procedure without
 * reading results.
 */
namespace RALRIRO.TDataMngrLib.DataManagement.TDBCommand
{
    using System.Data;
    using RALRIRO.SrvKernel.SrvCommand.Sending;
    using RALRIRO.SrvKernel.SrvDataBase;
    using RWLog.DriverDataBase;

    /// <summary>
    /// Команда переноса пересланных данных из буферной таблицы во вторичную таблицу.
    /// </summary>
    internal class TTransferBufferDBCommand : TDbCommand
    {
        /// <summary>
        /// Имя процедуры
        /// </summary>
        private readonly string _procName = "OnTransferBuffer";

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="connectionString">Строка соединения.</param>
        public TTransferBufferDBCommand(string connectionString)
            : base(connectionString)
        {
            // On MSSQL the name is schema-qualified, giving "dbo.OnTransferBuffer"; any other
            // database type uses the bare name.
            if ((int)TypeDataBase.MSSQL == DriverDb.TypeDataBaseUsing)
            {
                _procName = string.Format("dbo.{0}", _procName);   
            }


            db.SetNewCommand = this.MyDbCommand;
            db.CommandType(CommandType.StoredProcedure);
            // Clearing leaves the procedure call without parameters, so the procedure runs on
            // server-side data alone.
            db.CommandParametersClear();
            db.CommandText(_procName);
        }


        /// <summary>
        /// Внутренний метод выполнения.
        /// </summary>
        /// <returns>Код успешности выполнения операции в БД.</returns>
        protected override ExecutionStatus InternalExecute()
        {
            db.CommandSqlConnection(Connection);
            db.CommandConnectionOpen();
            db.CommandExecuteNonQuery();
            return ExecutionStatus.NoError;
        }
    }
}
