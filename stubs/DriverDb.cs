// Stand-in for the maker's database driver library (RWLog.DriverDataBase), written from its
// callers in this project: only the members that they call.
namespace RWLog.DriverDataBase
{
    using System.Data;
    using System.Data.Common;

    /// <summary>
    /// Драйвер базы данных: работает с командой, переданной в SetNewCommand.
    /// </summary>
    public class DriverDb
    {
        /// <summary>
        /// Используемая база данных: 0 - MySQL/MariaDB, 1 - SQL Server.
        /// </summary>
        public static int TypeDataBaseUsing;

        private DbCommand command;

        private DbParameter parameter;

        public DbCommand SetNewCommand
        {
            set { this.command = value; }
        }

        /// <summary>
        /// Параметр, созданный последним вызовом NewSqlParameter.
        /// </summary>
        public DbParameter GetSqlParameter
        {
            get { return this.parameter; }
        }

        public void CommandType(System.Data.CommandType commandType)
        {
            this.command.CommandType = commandType;
        }

        public void CommandText(string text)
        {
            this.command.CommandText = text;
        }

        public void CommandSqlConnection(DbConnection connection)
        {
            this.command.Connection = connection;
        }

        public void SetCommandTimeout(int seconds)
        {
            this.command.CommandTimeout = seconds;
        }

        /// <summary>
        /// Открыть соединение команды, если оно закрыто.
        /// </summary>
        public void CommandConnectionOpen()
        {
            if (this.command.Connection.State == ConnectionState.Closed)
            {
                this.command.Connection.Open();
            }
        }

        public int CommandExecuteNonQuery()
        {
            return this.command.ExecuteNonQuery();
        }

        public DbDataReader CommandExecuteReader()
        {
            return this.command.ExecuteReader();
        }

        public void NewSqlParameter(string name, DbType type)
        {
            this.parameter = this.command.CreateParameter();
            this.parameter.ParameterName = name;
            this.parameter.DbType = type;
        }

        public void CommandParametersAdd(DbParameter sqlParameter)
        {
            this.command.Parameters.Add(sqlParameter);
        }

        public void CommandParametersValue(string name, object value)
        {
            this.command.Parameters[name].Value = value;
        }

        public void CommandParametersClear()
        {
            this.command.Parameters.Clear();
        }

        public DbType GettingInt32()
        {
            return DbType.Int32;
        }

        public DbType GettingInt64()
        {
            return DbType.Int64;
        }
    }
}
