namespace RALRIRO.TDataMngrLib.DataManagement.Cache
{    
    using System;
    using System.Data;
    using System.Collections.Generic;

    /// <summary>
    /// Кэш потерянных данных
    /// </summary>
    internal class CacheLostData
    {        
        internal const string MOBITELID_FIELD_NAME              = "MobitelID";
        internal const string BEGINSRVPACKETID_FIELD_NAME       = "BeginSrvPacketID";
        internal const string ENDSRVPACKETID_FIELD_NAME         = "EndSrvPacketID";

        private const string MAX_EXPR                           = "MAX({0})";
        private const string EQUAL_EXPR                         = "{0}={1}";
        private const string WHERE_MOBITELID_BEGINSRVPACKETID   = "MobitelID={0} AND BeginSrvPacketID={1}";
        
        private DataTable lostDataTable;
        /// <summary>
        /// Конструктор
        /// </summary>
        internal CacheLostData()
        {
            lostDataTable = new DataTable();

            lostDataTable.Columns.AddRange(new DataColumn[]{ 
                new DataColumn(MOBITELID_FIELD_NAME, typeof(Int32)),
                new DataColumn(BEGINSRVPACKETID_FIELD_NAME, typeof(Int64)),
                new DataColumn(ENDSRVPACKETID_FIELD_NAME, typeof(Int64))
            });

            // The key is MobitelID plus BeginSrvPacketID, so one device can hold many ranges but
            // only one per begin value; a second Rows.Add with the same pair throws
            // ConstraintException.
            lostDataTable.PrimaryKey = new DataColumn[]{ 
                lostDataTable.Columns[0],
                lostDataTable.Columns[1]
            };
        }

        /// <summary>
        /// Добавить диапазон потеряных данных
        /// </summary>
        internal void AddRow(LostDataRange lostDataRange)
        {
            // Удаляем запись, если есть такая
            internalRemove(lostDataRange.MobitelID, lostDataRange.BeginSrvPacketID);

            // Добавляем запись
            lostDataTable.Rows.Add(lostDataRange.MobitelID, 
                lostDataRange.BeginSrvPacketID, lostDataRange.EndSrvPacketID);

            // Rows only marked Deleted would still count in Rows.Count and keep their key, so the
            // Rows.Add above could collide with them.
            lostDataTable.AcceptChanges();// Без этого удаленные записи не удаляются, а только скрываются
        }

        /// <summary>
        /// Returns the range with the largest BeginSrvPacketID for the device; on false all three
        /// fields of lostDataRange are set to -1.
        /// </summary>
        internal bool GetLastRange(int mobitelID, out LostDataRange lostDataRange)
        {
            // Получаем максимальное значение по колонке BeginSrvPacketID
            object value = lostDataTable.Compute(string.Format(MAX_EXPR, BEGINSRVPACKETID_FIELD_NAME), 
                string.Format(EQUAL_EXPR, MOBITELID_FIELD_NAME, mobitelID));

            // Compute yields DBNull when the device has no rows, because MAX over an empty set has
            // no value.
            if ((value != null) && (value.GetType() != typeof(System.DBNull)))
            {
                // Получаем запись с перечисленными свойствами 
                // MobitelID и BeginSrvPacketID
                DataRow[] rows = lostDataTable.Select(String.Format(WHERE_MOBITELID_BEGINSRVPACKETID, 
                    mobitelID, value));

                // The row found by MAX should always exist, but an empty result still falls
                // through to the -1 values.
                if (rows.Length > 0)
                {
                    lostDataRange.MobitelID = Convert.ToInt32(rows[0][MOBITELID_FIELD_NAME]);
                    lostDataRange.BeginSrvPacketID = Convert.ToInt64(rows[0][BEGINSRVPACKETID_FIELD_NAME]);
                    lostDataRange.EndSrvPacketID = Convert.ToInt64(rows[0][ENDSRVPACKETID_FIELD_NAME]);

                    return true;
                }
            }

            lostDataRange.MobitelID = -1;
            lostDataRange.BeginSrvPacketID = -1;
            lostDataRange.EndSrvPacketID = -1;

            return false;
        }

        /// <summary>
        /// Returns an empty list when the device has no ranges; the list is built fresh, so callers
        /// may keep it after the lock is released.
        /// </summary>
        internal List<LostDataRange> GetLostRanges(int mobitelID)
        {
            List<LostDataRange> lostRanges = new List<LostDataRange>();

            // The sort string is just the column name, so order is ascending by BeginSrvPacketID,
            // oldest range first.
            DataRow[] rows = lostDataTable.Select(String.Format(EQUAL_EXPR, MOBITELID_FIELD_NAME, mobitelID), BEGINSRVPACKETID_FIELD_NAME); //Сортировка по возрастанию. Старые потеряные сначала выгружаем, так более реалистично.
            foreach(DataRow row in rows)
            {
                LostDataRange range = new LostDataRange();
                range.MobitelID = Convert.ToInt32(row[MOBITELID_FIELD_NAME]);
                range.BeginSrvPacketID = Convert.ToInt64(row[BEGINSRVPACKETID_FIELD_NAME]);
                range.EndSrvPacketID = Convert.ToInt64(row[ENDSRVPACKETID_FIELD_NAME]);

                lostRanges.Add(range);
            }

            return lostRanges;
        }

        /// <summary>
        /// Удалить диапозон потеряных данных
        /// </summary>
        /// <param name="mobitelId">ID моблиного устройства</param>
        /// <param name="beginSrvPacketID">Диапозон начала полученных данных с сервера</param>
        internal void RemoveRow(int mobitelID, long beginSrvPacketID)
        {
            internalRemove(mobitelID, beginSrvPacketID);
            
            lostDataTable.AcceptChanges();// Без этого удаленные записи не удаляются, а только скрываются
        }

        /// <summary>
        /// Удалить диапозон потеряных данных
        /// </summary>
        /// <param name="mobitelId">ID моблиного устройства</param>
        /// <param name="beginSrvPacketID">Диапозон начала полученных данных с сервера</param>
        private void internalRemove(int mobitelID, long beginSrvPacketID)
        {
            // The key is unique, so at most one row matches; Delete only marks it, and the caller
            // must call AcceptChanges.
            DataRow[] rows = lostDataTable.Select(String.Format(WHERE_MOBITELID_BEGINSRVPACKETID, 
                mobitelID, beginSrvPacketID));

            foreach(DataRow row in rows)
                row.Delete();
        }

        /// <summary>
        /// Очистить кэш
        /// </summary>
        internal void Clear()
        {
			// AcceptChanges after Clear leaves the table with no pending Deleted rows, so
			// GetRowsCount returns 0.
			lostDataTable.Clear();
            lostDataTable.AcceptChanges();
        }

        /// <summary>
        /// Количество строк в кэше
        /// </summary>
        /// <returns>Количество строк в кэше</returns>
        internal int GetRowsCount()
        {
            // This counts rows that are Deleted and not yet accepted too, which is why every
            // public change calls AcceptChanges.
            return lostDataTable.Rows.Count;
        }

    } // Конец класса CacheLostData
}
