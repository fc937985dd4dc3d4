/*
 * Reads the stored ranges of unprocessed data, each giving a teletrack and the first and last
 * server packet numbers of the range. The text query is fixed in the constructor. Every
 * InternalExecuteReader call opens the connection and returns a reader over the result.
 */
namespace RALRIRO.TDataMngrLib.DataManagement.TDBCommand
{
    using System.Data;
    using RALRIRO.SrvKernel.SrvCommand.Sending;
    using RALRIRO.SrvKernel.SrvDataBase;

    /// <summary>
    /// Команда получения списка диапазонов необработанных данных.
    /// </summary>
    internal class TLostDataListDBCommand : TDbCommand
    {

        /// <summary>
        /// Выражение SQL-команды.
        /// </summary>
        private const string SQL_QUERY =
            @"SELECT Mobitel_ID, Begin_SrvPacketID, End_SrvPacketID FROM datagpslost_on ORDER BY Mobitel_ID, Begin_SrvPacketID";

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="connectionString">Строка соединения.</param>
        public TLostDataListDBCommand(string connectionString)
            : base(connectionString)
        {
            db.SetNewCommand = this.MyDbCommand;
            db.CommandType(CommandType.Text);
            // Ordering by Mobitel_ID and then Begin_SrvPacketID keeps each device's ranges
            // together and in ascending order for the reader.
            db.CommandText( SQL_QUERY);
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
            return db.CommandExecuteReader();
        }
    }
}
