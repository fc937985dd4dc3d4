namespace RALRIRO.TDataMngrLib.DataManagement.TDBCommand
{
    using MySql.Data.MySqlClient;
    using System.Data.SqlClient;
    
    using SrvKernel.DataManagement.SrvDBCommand;

    /// <summary>
    /// Базовый класс для команд к базе данных
    /// </summary>
    internal class TDbCommand : SrvDbCommand
    {
        /// <summary>
        /// The parameterless constructor is protected so only derived commands can skip the
        /// connection string.
        /// </summary>
        protected TDbCommand()
        { }

        public TDbCommand(string connectionString)
            : base(connectionString)
        {
        }
    }
}
