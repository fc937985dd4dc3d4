// The tests share one database and the program's static settings: they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RALRIRO.TDataMngrLib.Tests
{
    using System;
    using System.IO;
    using MySql.Data.MySqlClient;
    using RALRIRO.SrvKernel.DataManagement;
    using RALRIRO.TDataMngrLib.DataManagement;

    /// <summary>
    /// The test database (setup.sh tdatamngr_test, or TDM_TEST_DB), emptied for each test.
    /// </summary>
    internal static class Db
    {
        internal static readonly string ConnectionString =
            Environment.GetEnvironmentVariable("TDM_TEST_DB")
            ?? "Server=127.0.0.1;Port=3306;Database=tdatamngr_test;Uid=tdm;Pwd=tdm;";

        /// <summary>
        /// Empties every table, runs the given SQL and makes a DataManager on the database.
        /// </summary>
        internal static DataManager Reset(string sql = "")
        {
            Exec("DELETE FROM mobitels; DELETE FROM ServiceInit; DELETE FROM datagpslost_on; DELETE FROM datagpsbuffer_on;"
                + "DELETE FROM datagpsbuffer_on64; DELETE FROM datagps; DELETE FROM datagps64;" + sql);
            BaseDataManager.ConnectionString = ConnectionString;
            return new DataManager();
        }

        internal static void Exec(string sql)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                new MySqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        internal static long Scalar(string sql)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                return Convert.ToInt64(new MySqlCommand(sql, connection).ExecuteScalar());
            }
        }
    }

    /// <summary>
    /// Captures what the program logs to the console.
    /// </summary>
    internal sealed class LogCapture : IDisposable
    {
        private readonly TextWriter original = Console.Out;
        private readonly StringWriter text = new StringWriter();

        internal LogCapture()
        {
            Console.SetOut(this.text);
        }

        internal string Text
        {
            get
            {
                lock (Console.Out)
                {
                    return this.text.ToString();
                }
            }
        }

        public void Dispose()
        {
            Console.SetOut(this.original);
        }
    }
}
