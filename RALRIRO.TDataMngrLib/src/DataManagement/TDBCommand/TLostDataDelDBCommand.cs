/*
 * Deletes stored ranges of unprocessed data through the OnDeleteLostRange stored procedure. The
 * constructor creates the procedure call and its two parameters once: an Int32 MobitelID and an
 * Int64 BeginSrvPacketID. Init must then fill their values. InternalExecute opens the connection
 * and runs the procedure without reading results.
 */
namespace RALRIRO.TDataMngrLib.DataManagement.TDBCommand
{
    using System;
    using System.Data;
    using RALRIRO.SrvKernel.SrvCommand.Sending;
    using RALRIRO.SrvKernel.SrvDataBase;

    /// <summary>
    /// Команда удаления диапазонов необработанных данных.
    /// </summary>
    internal class TLostDataDelDBCommand : TDbCommand
    {
        /// <summary>
        /// Имя процедуры.
        /// </summary>
        private const string PROC_NAME = "OnDeleteLostRange";

        /// <summary>
        /// Имя параметра MobitelID.
        /// </summary>
        private const string PARAM_MOBITEL_ID = "MobitelID";

        /// <summary>
        /// Имя параметра номера начального пакета.
        /// </summary>
        private const string PARAM_BEGIN_SRVPACKET_ID = "BeginSrvPacketID";

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="connectionString">Строка соединения.</param>
        public TLostDataDelDBCommand(string connectionString)
            : base(connectionString)
        {
            db.SetNewCommand = this.MyDbCommand;
           
            db.CommandType(CommandType.StoredProcedure);
            db.CommandText(PROC_NAME);
            // The parameter types declared here match the casts in Init: MobitelID is Int32 and
            // BeginSrvPacketID is Int64.
            db.NewSqlParameter(PARAM_MOBITEL_ID, db.GettingInt32());
            db.CommandParametersAdd(db.GetSqlParameter);
            db.NewSqlParameter(PARAM_BEGIN_SRVPACKET_ID, db.GettingInt64());
            db.CommandParametersAdd(db.GetSqlParameter);
        }

        /// <summary>
        /// Выполнить инициализацию.
        /// </summary>
        /// <param name="initObjects">Параметры для инициализации.</param>
        public override void Init(params object[] initObjects)
        {
            if (initObjects == null)
            {
                throw new ArgumentNullException("object[] initObjects",
                    string.Format("Srv_2. В метод {0} класса {1} не передан параметр {2}.",
                    "Init", "TLostDataDelDBCommand", "object[] initObjects"));
            }

            // Exactly two values are required, in the order MobitelID, BeginSrvPacketID.
            if (initObjects.Length != 2)
            {
                throw new ArgumentException(string.Format(
                    "Srv_48. Команде {0} в метод Init передан параметр object[] initObjects длиной {1}, ожидалось принять массив длиной {2}.",
                    "TLostDataDelDBCommand", initObjects.Length, 2), "object[] initObjects");
            }

            // These are unboxing casts, so the objects must be a boxed int and a boxed long.
            // Passing 5 instead of 5L as the packet number throws InvalidCastException.
            db.CommandParametersValue(PARAM_MOBITEL_ID, (int)initObjects[0]);
            db.CommandParametersValue(PARAM_BEGIN_SRVPACKET_ID, (long)initObjects[1]);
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
            db.CommandExecuteNonQuery();
            // NoError is returned whenever the procedure call completes; a failure propagates as
            // an exception.
            return ExecutionStatus.NoError;
        }
    }
}
