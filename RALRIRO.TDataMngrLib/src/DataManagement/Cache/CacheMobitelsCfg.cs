/*
 * Keeps a two-way index of teletrack configurations: DevIdShort maps to the full MobitelCfg, and
 * MobitelID maps back to DevIdShort. AddRow first evicts any entry sharing either key, so each
 * MobitelID and each DevIdShort belongs to at most one stored config and both maps always hold the
 * same pairs. Lookups in either direction and removal by MobitelID go through these maps. The
 * class does no locking of its own; DataManager wraps every call in a lock.
 */
using System;
using System.Collections.Generic;
using RALRIRO.SrvKernel.SrvCommand;

namespace RALRIRO.TDataMngrLib.DataManagement.Cache
{
    /// <summary>
    /// Кэш конфигурации телетреков
    /// </summary>
    internal class CacheMobitelsCfg
    {
        /// <summary>
        /// Main store; GetMobitelsCfg and TeletrackExist read only this map.
        /// </summary>
        private Dictionary<string, MobitelCfg> mobitelsCfgDevIdKey; // Коллекция настроек телетреков DevIdShort - ключ
        /// <summary>
        /// Reverse index holding only the key into the main map, so each config object is stored
        /// once.
        /// </summary>
        private Dictionary<Int32, string> mobitelsCfgMobIdKey; // Коллекция настроек телетреков MobitelID - ключ

        /// <summary>
        /// Конструктор кэша
        /// </summary>
        internal CacheMobitelsCfg()
        {
            mobitelsCfgMobIdKey = new Dictionary<Int32, string>();
            mobitelsCfgDevIdKey = new Dictionary<string, MobitelCfg>();
        }

        internal List<MobitelCfg> GetMobitelsCfg()
        {
            // A fresh list is built on each call, so callers can keep it after the lock is
            // released; its order follows dictionary enumeration.
            List<MobitelCfg> mobitelsCfg = new List<MobitelCfg>();

            foreach (KeyValuePair<string, MobitelCfg> keyValue in mobitelsCfgDevIdKey)
            {
                mobitelsCfg.Add(keyValue.Value);
            }

            return mobitelsCfg;
        }

        internal void AddRow(MobitelCfg config)
        {
            if (mobitelsCfgMobIdKey.ContainsKey(config.MobitelID))
            {
                // The DevIdShort this MobitelID had before is dropped together with it, so a
                // device whose DevIdShort changed leaves no stale entry.
                mobitelsCfgDevIdKey.Remove(mobitelsCfgMobIdKey[config.MobitelID]);
                mobitelsCfgMobIdKey.Remove(config.MobitelID);
            }
            
            // An old entry leaves both maps, so a device that moved to another DevIdShort, or a
            // DevIdShort that passed to another device, leaves no stale lookup behind.
            if (mobitelsCfgDevIdKey.ContainsKey(config.DevIdShort))
            {
                mobitelsCfgMobIdKey.Remove(mobitelsCfgDevIdKey[config.DevIdShort].MobitelID);
                mobitelsCfgDevIdKey.Remove(config.DevIdShort);
            }

   

            // Eviction above runs even for an empty DevIdShort, so AddRow({MobitelID=5,
            // DevIdShort=""}) on a cache holding 5→"A1" removes that device and adds nothing.
            if (config.DevIdShort != "")   //если устройство на мониторинг не добавлено - то они не добавляються в кеш телетреков
            {
                mobitelsCfgMobIdKey.Add(config.MobitelID, config.DevIdShort);            
                mobitelsCfgDevIdKey.Add(config.DevIdShort, config);
            }

           
        }

        internal void RemoveRow(int mobitelID)
        {
            // An unknown MobitelID is a no-op.
            if (mobitelsCfgMobIdKey.ContainsKey(mobitelID))
            {
                string devIdShort = mobitelsCfgMobIdKey[mobitelID];
                mobitelsCfgMobIdKey.Remove(mobitelID);
                mobitelsCfgDevIdKey.Remove(devIdShort);
            }
        }

        internal void Clear()
        {
            mobitelsCfgMobIdKey.Clear();
            mobitelsCfgDevIdKey.Clear();
        }


        internal bool TeletrackExist(string devIdShort)
        {
            return mobitelsCfgDevIdKey.ContainsKey(devIdShort);
        }

        internal bool TryGetDevIdShort(int mobitelID, out string devIdShort)
        {            
            return mobitelsCfgMobIdKey.TryGetValue(mobitelID, out devIdShort);
        }

        internal bool TryGetMobitelID(string devIdShort, out int mobitelID)
        {            
            bool result = false;
            // Set to -1 before the lookup so the out value is defined on a miss.
            mobitelID = -1;
            MobitelCfg cfg;

            if (mobitelsCfgDevIdKey.TryGetValue(devIdShort, out cfg))
            {
                mobitelID = cfg.MobitelID;
                result = true;
            }

            return result;            
        }

    }
}
