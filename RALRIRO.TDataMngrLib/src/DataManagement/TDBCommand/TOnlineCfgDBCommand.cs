/*
 * Reads the service start-up settings from ServiceInit, limited to rows with ServiceType_ID 3. The
 * text query is set once in the constructor. Each InternalExecuteReader call opens the connection
 * and returns a reader over all columns.
 */
namespace RALRIRO.TDataMngrLib.DataManagement.TDBCommand
{
    using System.Data;
    using RALRIRO.SrvKernel.SrvCommand.Sending;
    using RALRIRO.SrvKernel.SrvDataBase;

    /// <summary>
    /// Команда получения настроек запуска.
    /// </summary>
    internal class TOnlineCfgDBCommand : TDbCommand
    {

        /// <summary>
        /// Запрос.
        /// </summary>
        private const string QUERY = "SELECT * FROM ServiceInit WHERE ServiceType_ID = 3";

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="connectionString">Строка соединения.</param>
        public TOnlineCfgDBCommand(string connectionString)
            : base(connectionString)
        {
            // Because the query uses SELECT *, the reader's columns follow the table's layout, and
            // any code reading them by position depends on that order.
            db.SetNewCommand = this.MyDbCommand;
            db.CommandType( CommandType.Text);
            db.CommandText(QUERY);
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
