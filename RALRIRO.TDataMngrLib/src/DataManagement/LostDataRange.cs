namespace RALRIRO.TDataMngrLib.DataManagement
{
    /// <summary>
    /// Диапазон потерянных данных телетрека.
    /// </summary>
    internal struct LostDataRange
    {
        /// <summary>
        /// ID мобильного устройства.
        /// </summary>
        public int MobitelID;

        /// <summary>
        /// Номер пакета на сервере, с которого начинается диапазон.
        /// </summary>
        public long BeginSrvPacketID;

        /// <summary>
        /// Номер пакета на сервере, которым заканчивается диапазон.
        /// </summary>
        public long EndSrvPacketID;
    }
}
