/*
 * Formats a batch of GPS records received for one teletrack into comma-separated value rows and
 * hands them to the DataManager in a single insert call. Execute first looks up the teletrack's
 * configuration by its short ID to choose between the 32-bit and 64-bit row layouts and buffer
 * inserts. It then builds every row in that layout and writes a log line only when the insert did
 * not return Error.
 */
namespace RALRIRO.TDataMngrLib.TSrvCommand
{
    using System.Collections.Generic;
    using System.Globalization;
    using RALRIRO.Protocol.Online;
    using RALRIRO.Sockets.Connection;
    using RALRIRO.SrvKernel.Logging;
    using RALRIRO.SrvKernel.SrvCommand;
    using RALRIRO.SrvKernel.SrvCommand.Sending;
    using RALRIRO.TDataMngrLib.DataManagement;

    /// <summary>
    /// Команда записи в БД GPS-данных, пришедших в ответ на запрос последних пакетов телетрека.
    /// </summary>
    internal class InsertQueryDataGpsCommand : ISrvCommand
    {
        /// <summary>
        /// Строка значений в порядке колонок вставки в datagpsbuffer_on.
        /// </summary>
        private const string ROW_FORMAT =
            "{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12},{13},{14},{15},{16},{17},{18},{19}";

        /// <summary>
        /// Строка значений в порядке колонок вставки в datagpsbuffer_on64.
        /// </summary>
        private const string ROW64_FORMAT =
            "{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12},{13},{14},{15},{16}";

        private const string ROWS_INSERTED =
            "Получено {0} записей телетрека {1} (соединение {2}), записи перенесены в {3}";

        private DataManager dataManager;
        private ConnectionInfo connectionContext;
        private List<GpsRecord> records;
        private int mobitelID;
        private string devIdShort;

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="dataManager">Менеджер данных.</param>
        /// <param name="connectionContext">Соединение, по которому пришли данные.</param>
        /// <param name="records">GPS-записи.</param>
        /// <param name="mobitelID">ID телетрека.</param>
        /// <param name="devIdShort">Сокращенный идентификатор телетрека.</param>
        public InsertQueryDataGpsCommand(DataManager dataManager, ConnectionInfo connectionContext,
            List<GpsRecord> records, int mobitelID, string devIdShort)
        {
            this.dataManager = dataManager;
            this.connectionContext = connectionContext;
            // The list is stored by reference and read only in Execute, so records added to it
            // before Execute runs are written too.
            this.records = records;
            this.mobitelID = mobitelID;
            this.devIdShort = devIdShort;
        }

        /// <summary>
        /// Записать данные в буфер телетрека (datagpsbuffer_on64, если его Is64 равен 1) и перенести их.
        /// </summary>
        public void Execute()
        {
            bool is64 = false;
            // Every configuration is scanned without stopping, so if two share the short ID the
            // last one decides; with no match is64 stays false and the 32-bit layout is used.
            foreach (MobitelCfg cfg in this.dataManager.GetMobitelsCfg())
            {
                if (cfg.DevIdShort == this.devIdShort)
                {
                    is64 = cfg.Is64 == 1;
                }
            }

            string[] rows = new string[this.records.Count];
            for (int i = 0; i < rows.Length; i++)
            {
                GpsRecord r = this.records[i];
                // InvariantCulture keeps the decimal point a dot, so a latitude of 55.5 stays one
                // value instead of "55,5" splitting into two columns. The layouts differ in count
                // and order: 20 values with Altitude and Sensor1 to Sensor8 against 17 with
                // Acceleration, Satellites, RssiGsm, SensorsSet, Voltage, DGPS and Sensors, and
                // UnixTime moves from third place to seventh.
                rows[i] = is64
                    ? string.Format(CultureInfo.InvariantCulture, ROW64_FORMAT,
                        this.mobitelID, r.LogID, r.Latitude, r.Longitude, r.Direction, r.Acceleration, r.UnixTime,
                        r.Speed, r.Valid, r.Satellites, r.RssiGsm, r.Events, r.SensorsSet, r.Voltage, r.DGPS, r.Sensors, r.SrvPacketID)
                    : string.Format(CultureInfo.InvariantCulture, ROW_FORMAT,
                        this.mobitelID, r.LogID, r.UnixTime, r.Latitude, r.Longitude, r.Speed, r.Direction, r.Altitude, r.Valid,
                        r.Sensor1, r.Sensor2, r.Sensor3, r.Sensor4, r.Sensor5, r.Sensor6, r.Sensor7, r.Sensor8,
                        r.Events, r.WhatIs, r.SrvPacketID);
            }

            ExecutionStatus status = is64
                ? this.dataManager.InsertDataInBuffer64(rows)
                : this.dataManager.InsertDataInBuffer(rows);

            // Any status but Error counts as success here; the message names the target table that
            // matches the chosen layout.
            if (status != ExecutionStatus.Error)
            {
                Logger.Write(string.Format(ROWS_INSERTED, rows.Length, this.devIdShort,
                    this.connectionContext, is64 ? "datagps64" : "datagps"));
            }
        }
    }
}
