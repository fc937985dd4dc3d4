/*
 * Builds multi-row INSERT statements for the datagpsbuffer_on table from caller-supplied value
 * strings and runs them on MySQL or MSSQL. Init wraps every row in parentheses and appends the
 * list to the column header for the active database type. Arrays above 1000 rows are split into
 * chunks. All chunks but the last are executed at once inside Init via InternalExecute, and the
 * last remains as the command text for the later execution. Unlike the 64-bit variant, rows are
 * not checked for duplicates.
 */
namespace RALRIRO.TDataMngrLib.DataManagement.TDBCommand
{
    using System;
    using System.Diagnostics;
    using System.Text;
    using RALRIRO.SrvKernel.ErrorHandling;
    using RALRIRO.SrvKernel.SrvCommand.Sending;
    using RALRIRO.SrvKernel.SrvDataBase;
    using RWLog.DriverDataBase;

    /// <summary>
    /// Команда вставки новых пришедших данных в таблицу необработанных данных БД.
    /// </summary>
    internal class TInsertDataInBufferDBCommand : TDbCommand
    {

        #region Выражения SQL-команды

        /// <summary>
        /// Row strings must supply values in this column order, Mobitel_ID through SrvPacketID. On
        /// MySQL the Events column is written in backticks.
        /// </summary>
        private const string SQL_QUERY = @"INSERT INTO datagpsbuffer_on 
		(Mobitel_ID, LogID, UnixTime, Latitude, Longitude, Speed, Direction, Altitude,Valid,
		Sensor1, Sensor2, Sensor3, Sensor4, Sensor5, Sensor6, Sensor7, Sensor8,  
		`Events`, whatIs, SrvPacketID) VALUES ";

        /// <summary>
        /// MSSQL header with the same columns and Events unquoted.
        /// </summary>
        private const string msSQL_QUERY = @"INSERT INTO datagpsbuffer_on 
		(Mobitel_ID, LogID, UnixTime, Latitude, Longitude, Speed, Direction, Altitude, Valid,
		Sensor1, Sensor2, Sensor3, Sensor4, Sensor5, Sensor6, Sensor7, Sensor8,  
		Events, whatIs, SrvPacketID) VALUES ";
        
        #endregion

        /// <summary>
        /// Reused by each InternalExecute call and reset at its start, so every log line times one
        /// statement.
        /// </summary>
        protected Stopwatch myStopwatch = new Stopwatch();

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="connectionString">Строка соединения.</param>
        public TInsertDataInBufferDBCommand(string connectionString)
            : base(connectionString)
        {
        }

        /// <summary>
        /// Выполнить инициализацию.
        /// </summary>
        /// <param name="initObjects">Строки со значениями для параметров.</param>
        public override void Init(params object[] initObjects)
        {
            // The first init object must be a string array; any other type makes the cast throw
            // InvalidCastException.
            string[] rows = (string[])initObjects[0];

            if (rows == null || rows.Length == 0)
            {
                // Both null and an empty array are rejected, because an INSERT needs at least one
                // VALUES row.
                throw new ArgumentNullException("string[] Rows",
                    "Srv_42. В метод инициализации (Init) команды вставки новых данных не передан массив строк данных");
            }

            // Example with 1001 rows: rows 0-999 are executed in the loop, chunkSize becomes 1,
            // the loop exits because 1 is not above 1000, and row 1000 is placed in the command
            // for later execution.
            if (rows.Length > 1000)
            {
                int valuesIndex = 0;
                int chunkSize = 1000;
                string[] buffer;

                do
                {
                    buffer = new string[chunkSize];
                    for (int i = 0; i < chunkSize; i++)
                    {
                        buffer[i] = rows[valuesIndex];
                        valuesIndex++;
                    }

                    // Rebinding before each chunk makes the text set below land on this command.
                    db.SetNewCommand = this.MyDbCommand;
                    if (DriverDb.TypeDataBaseUsing == (int)TypeDataBase.MySQL)
                    {
                        var builderForInsert = new StringBuilder(SQL_QUERY);
                        builderForInsert.Append(GetRowsForInsert(buffer));
                        db.CommandText(builderForInsert.ToString());
                    }
                    else if (DriverDb.TypeDataBaseUsing == (int)TypeDataBase.MSSQL)
                    {
                        var builderForInsert = new StringBuilder(msSQL_QUERY);
                        builderForInsert.Append(GetRowsForInsert(buffer));
                        db.CommandText(builderForInsert.ToString());
                    }

                    // Промежуточные порции вставляются сразу, последняя - при выполнении команды.
                    InternalExecute();

                    // The next chunk is the remainder capped at 1000. The loop continues only
                    // while more than 1000 rows are left, so the final 1 to 1000 rows are handled
                    // after it.
                    chunkSize = Math.Min(1000, rows.Length - valuesIndex);
                }
                while (rows.Length - valuesIndex > 1000);

                // The final chunk is only prepared here, not executed.
                buffer = new string[chunkSize];
                for (int i = 0; i < chunkSize; i++)
                {
                    buffer[i] = rows[valuesIndex];
                    valuesIndex++;
                }

                db.SetNewCommand = this.MyDbCommand;
                if (DriverDb.TypeDataBaseUsing == (int)TypeDataBase.MySQL)
                {
                    var builderForInsert = new StringBuilder(SQL_QUERY);
                    builderForInsert.Append(GetRowsForInsert(buffer));
                    db.CommandText(builderForInsert.ToString());
                }
                else if (DriverDb.TypeDataBaseUsing == (int)TypeDataBase.MSSQL)
                {
                    var builderForInsert = new StringBuilder(msSQL_QUERY);
                    builderForInsert.Append(GetRowsForInsert(buffer));
                    db.CommandText(builderForInsert.ToString());
                }
            }
            else
            {
                db.SetNewCommand = this.MyDbCommand;

                if (DriverDb.TypeDataBaseUsing == (int)TypeDataBase.MySQL)
                {
                    var builder = new StringBuilder(SQL_QUERY);
                    builder.Append(GetRowsForInsert(rows));
                    db.CommandText(builder.ToString());
                }
                else if (DriverDb.TypeDataBaseUsing == (int)TypeDataBase.MSSQL)
                {
                    var builder = new StringBuilder(msSQL_QUERY);
                    builder.Append(GetRowsForInsert(rows));
                    db.CommandText(builder.ToString());
                }


            }
        }

        /// <summary>
        /// Нужно ли выполнять запрос, если операция Init окончилась неудачно.
        /// </summary>
        /// <returns>True - если нужно выполнять запрос, false - если нет.</returns>
        protected override bool NeedExecuteAfterFailure()
        {
            return false;
        }

        /// <summary>
        /// Получить строку значений для вставки
        /// </summary>
        /// <param name="rows">Строки со значениями.</param>
        /// <returns></returns>
        private string GetRowsForInsert(params string[] rows)
        {
            // Joins the rows as "(a),(b),…"; for example, "1,2" and "3,4" give "(1,2),(3,4)".
            // Every row is kept, repeats included, and rows are copied verbatim, so each must
            // already be a formatted value list.
            var valuesForInsert = new StringBuilder(String.Empty);
            foreach (string val in rows)
            {
                if (valuesForInsert.Length != 0)
                {
                    valuesForInsert.Append(",");
                }

                valuesForInsert.Append("(").Append(val).Append(")");


            }
            return valuesForInsert.ToString();
        }

        /// <summary>
        /// Внутренний метод выполнения
        /// </summary>
        /// <returns></returns>
        protected override ExecutionStatus InternalExecute()
        {
            myStopwatch.Reset();
            myStopwatch.Start();

            db.CommandSqlConnection(this.Connection);
            db.SetCommandTimeout(120);
            db.CommandConnectionOpen();
            db.CommandExecuteNonQuery();

            myStopwatch.Stop();
            // Ticks to microseconds. With a Frequency of 3,000,000, 6,000 ticks give 1,000,000 ×
            // 6,000 / 3,000,000 = 2,000.
            long elapsedMicroseconds = (1000000L * myStopwatch.ElapsedTicks) / Stopwatch.Frequency;

            // The table name prefix tells these timings apart from the 64-bit table's.
            RALRIRO.SrvKernel.Logging.Logger.Write("datagpsbuffer_on:: ", elapsedMicroseconds.ToString());

            return ExecutionStatus.NoError;
        }
    }
}
