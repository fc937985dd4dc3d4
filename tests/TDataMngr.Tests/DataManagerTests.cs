/*
 * Checks the DataManager's database work: teletrack configuration cached from mobitels, server
 * settings read from ServiceInit, lost packet ranges loaded, cached and deleted, and GPS records
 * written through InsertQueryDataGpsCommand. Each test starts from Db.Reset with optional seed
 * SQL, which returns the DataManager to test, and reads results back with Db.Scalar. Rows in
 * mobitels are ID, short ID, Is64, LastPacketID and LastPacketID64.
 */
namespace RALRIRO.TDataMngrLib.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using RALRIRO.Protocol.Online;
    using RALRIRO.Sockets.Connection;
    using RALRIRO.SrvKernel.DataManagement;
    using RALRIRO.SrvKernel.SrvCommand.Sending;
    using RALRIRO.TDataMngrLib.DataManagement;
    using RALRIRO.TDataMngrLib.TSrvCommand;
    using Xunit;

    /// <summary>
    /// The DataManager's database work against MariaDB.
    /// </summary>
    public class DataManagerTests
    {
        /// <summary>
        /// Teletrack 3 has an empty short ID and is left out of the cache. For the 64-bit B064 the
        /// configured last packet is 12, from the LastPacketID64 column, not the 7 beside it.
        /// </summary>
        private const string TELETRACKS =
            "INSERT INTO mobitels VALUES (1, 'A032', 0, 5, 99), (2, 'B064', 1, 7, 12), (3, '', 0, 1, 1);";

        [Fact]
        public void TeletrackConfigurationComesFromTheDatabase()
        {
            DataManager dataManager = Db.Reset(TELETRACKS);

            Assert.True(dataManager.InitLocalCache());

            Assert.True(dataManager.TeletrackExist("A032"));
            Assert.True(dataManager.TryGetMobitelID("B064", out int mobitelID));
            Assert.Equal(2, mobitelID);
            Assert.True(dataManager.TryGetDevIdShort(1, out string devIdShort));
            Assert.Equal("A032", devIdShort);
            Assert.False(dataManager.TryGetDevIdShort(3, out _));
            var cfg = dataManager.GetMobitelsCfg().OrderBy(c => c.MobitelID).ToList();
            Assert.Equal(new[] { "A032", "B064" }, cfg.Select(c => c.DevIdShort));
            Assert.Equal(new long[] { 5, 12 }, cfg.Select(c => c.LastPacketID));
            Assert.Equal(new byte[] { 0, 1 }, cfg.Select(c => c.Is64));
        }

        [Fact]
        public void ADevIdShortOfTwoTeletracksIsKeptForOneOnly()
        {
            // Two teletracks share A032, and whichever ID the lookup by short ID returns is the
            // only one that maps back to a short ID.
            DataManager dataManager = Db.Reset("INSERT INTO mobitels VALUES (1, 'A032', 0, 5, 0), (2, 'A032', 0, 7, 0);");

            Assert.True(dataManager.InitLocalCache());

            Assert.True(dataManager.TryGetMobitelID("A032", out int mobitelID));
            Assert.Equal(new[] { mobitelID }, new[] { 1, 2 }.Where(id => dataManager.TryGetDevIdShort(id, out _)));
        }

        [Fact]
        public void ServerSettingsComeFromServiceInit()
        {
            // The settings come from the row with ID 3, not the later row with ID 1, and an empty
            // password is accepted.
            DataManager dataManager = Db.Reset("INSERT INTO ServiceInit VALUES (3, 'srv.local', 4000, 'user', ''), (1, 'other', 1, 'x', 'y');");
            SrvConnectionSettings cfg = new SrvConnectionSettings();

            Assert.Equal(ExecutionStatus.OK, dataManager.GetSrvConnectionCfg(ref cfg));

            Assert.Equal(("srv.local", 4000, "user", ""), (cfg.Host, cfg.Port, cfg.User, cfg.Password));
        }

        /// <summary>
        /// An empty host, an empty user or a port above 65535 each make the whole row be ignored:
        /// the call still returns OK but logs a warning and leaves every field, the password
        /// included, as it was.
        /// </summary>
        [Theory]
        [InlineData("'', 4000, 'user'")]
        [InlineData("'srv.local', 4000, ''")]
        [InlineData("'srv.local', 70000, 'user'")]
        public void BadServerSettingsAreIgnoredWithAWarning(string row)
        {
            DataManager dataManager = Db.Reset("INSERT INTO ServiceInit VALUES (3, " + row + ", 'pw');");
            SrvConnectionSettings cfg = new SrvConnectionSettings { Host = "old", Port = 1, User = "u", Password = "p" };

            using (var log = new LogCapture())
            {
                Assert.Equal(ExecutionStatus.OK, dataManager.GetSrvConnectionCfg(ref cfg));
                Assert.Contains("[Warning]", log.Text);
            }

            Assert.Equal(("old", 1, "u", "p"), (cfg.Host, cfg.Port, cfg.User, cfg.Password));
        }

        [Fact]
        public void NoServiceInitRowIsObjectless()
        {
            // With no ServiceInit row the result is Objectless rather than Error.
            DataManager dataManager = Db.Reset();
            SrvConnectionSettings cfg = new SrvConnectionSettings();

            Assert.Equal(ExecutionStatus.Objectless, dataManager.GetSrvConnectionCfg(ref cfg));
        }

        [Fact]
        public void LostRangesAreCachedAndDeleted()
        {
            // Rows are mobitel ID, first and last lost packet; teletrack 1's ranges are seeded out
            // of order and come back sorted by first packet, 10 then 30.
            DataManager dataManager = Db.Reset("INSERT INTO datagpslost_on VALUES (1, 30, 40), (1, 10, 20), (2, 5, 6);");

            Assert.Equal(ExecutionStatus.OK, dataManager.FillLostData());

            Assert.Equal(3, dataManager.GetLostRangesCount());
            Assert.Equal(new long[] { 10, 30 }, dataManager.GetLostRanges(1).Select(r => r.BeginSrvPacketID));
            Assert.True(dataManager.GetLastLostRange(1, out LostDataRange last));
            Assert.Equal((1, 30L, 40L), (last.MobitelID, last.BeginSrvPacketID, last.EndSrvPacketID));
            // A teletrack with no range gives false and a range whose MobitelID is -1.
            Assert.False(dataManager.GetLastLostRange(9, out LostDataRange none));
            Assert.Equal(-1, none.MobitelID);

            // Removing from the cache leaves the database alone: after it and the delete of (1,
            // 10), two rows remain, (1, 30, 40) and (2, 5, 6).
            dataManager.RemoveLostRangeInCache(1, 30);
            Assert.Equal(2, dataManager.GetLostRangesCount());
            Assert.True(dataManager.GetLastLostRange(1, out last));
            Assert.Equal(10, last.BeginSrvPacketID);

            Assert.NotEqual(ExecutionStatus.Error, dataManager.DeleteLostRegion(1, 10));
            Assert.Equal(0, Db.Scalar("SELECT COUNT(*) FROM datagpslost_on WHERE Mobitel_ID = 1 AND Begin_SrvPacketID = 10"));
            Assert.Equal(2, Db.Scalar("SELECT COUNT(*) FROM datagpslost_on"));
        }

        [Fact]
        public void GpsRecordsGoIntoDatagpsAndDatagps64()
        {
            DataManager dataManager = Db.Reset(TELETRACKS);
            dataManager.InitLocalCache();

            // Afterwards both buffer tables are empty, and each teletrack's last packet is its
            // highest SrvPacketID: 9 for A032 and 20 for B064.
            Insert(dataManager, 1, "A032", Record(8), Record(9));
            Insert(dataManager, 2, "B064", Record(20));

            Assert.Equal(2, Db.Scalar("SELECT COUNT(*) FROM datagps WHERE Mobitel_ID = 1"));
            Assert.Equal(1, Db.Scalar("SELECT COUNT(*) FROM datagps64 WHERE Mobitel_ID = 2"));
            Assert.Equal(0, Db.Scalar("SELECT (SELECT COUNT(*) FROM datagpsbuffer_on) + (SELECT COUNT(*) FROM datagpsbuffer_on64)"));
            Assert.Equal(9, Db.Scalar("SELECT LastPacketID FROM mobitels WHERE Mobitel_ID = 1"));
            Assert.Equal(20, Db.Scalar("SELECT LastPacketID64 FROM mobitels WHERE Mobitel_ID = 2"));
            // Each value lands in its own column.
            Assert.Equal(1, Db.Scalar("SELECT COUNT(*) FROM datagps WHERE SrvPacketID = 9 AND LogID = 109 AND UnixTime = 1009"
                + " AND Latitude = 55.5 AND Longitude = 37.25 AND Speed = 4 AND Direction = 5 AND Altitude = 6 AND Valid = 1"
                + " AND Sensor1 = 11 AND Sensor8 = 18 AND `Events` = 7 AND whatIs = 2"));
            // Record(20) supplies LogID 120 and UnixTime 1020, and the sensor values checked are
            // those of the 64-bit layout's own columns.
            Assert.Equal(1, Db.Scalar("SELECT COUNT(*) FROM datagps64 WHERE SrvPacketID = 20 AND LogID = 120 AND UnixTime = 1020"
                + " AND Latitude = 55.5 AND Longitude = 37.25 AND Speed = 4 AND Direction = 5 AND Valid = 1 AND Acceleration = 21"
                + " AND Satellites = 22 AND RssiGsm = 23 AND `Events` = 7 AND SensorsSet = 24 AND Voltage = 25 AND DGPS = 26 AND Sensors = 27"));
        }

        [Fact]
        public void OverAThousandRecordsGoInInParts()
        {
            DataManager dataManager = Db.Reset(TELETRACKS);
            dataManager.InitLocalCache();

            // All 2500 distinct SrvPacketIDs must arrive, so however the batch is split, no record
            // is lost or repeated.
            Insert(dataManager, 1, "A032", Enumerable.Range(1, 2500).Select(Record).ToArray());

            Assert.Equal(2500, Db.Scalar("SELECT COUNT(DISTINCT SrvPacketID) FROM datagps"));
        }

        [Fact]
        public void The64BitInsertSkipsARepeatedRow()
        {
            DataManager dataManager = Db.Reset(TELETRACKS);
            dataManager.InitLocalCache();

            // Two rows share SrvPacketID 20 and only one of them is kept, giving two rows for
            // three records.
            Insert(dataManager, 2, "B064", Record(20), Record(20), Record(21));

            Assert.Equal(2, Db.Scalar("SELECT COUNT(*) FROM datagps64"));
        }

        [Fact]
        public void TryToConnectTellsWhetherTheDatabaseAnswers()
        {
            Assert.True(Db.Reset().TryToConnect());

            // Nothing is expected to answer on port 1, and Connection Timeout=3 keeps the failed
            // attempt to a few seconds; the DataManager is created after the static string
            // changes.
            BaseDataManager.ConnectionString = "Server=127.0.0.1;Port=1;Database=tdatamngr_test;Uid=tdm;Pwd=tdm;Connection Timeout=3";
            Assert.False(new DataManager().TryToConnect());
        }

        /// <summary>
        /// The ConnectionInfo only appears in the command's log line, so any endpoint will do.
        /// </summary>
        private static void Insert(DataManager dataManager, int mobitelID, string devIdShort, params GpsRecord[] records)
        {
            new InsertQueryDataGpsCommand(dataManager, new ConnectionInfo(new IPEndPoint(IPAddress.Loopback, 1)),
                new List<GpsRecord>(records), mobitelID, devIdShort).Execute();
        }

        /// <summary>
        /// LogID is 100 plus the ID and UnixTime is 1000 plus the ID, while every other value is
        /// fixed; Sensor2 to Sensor7 keep their defaults.
        /// </summary>
        private static GpsRecord Record(int srvPacketID)
        {
            return new GpsRecord
            {
                SrvPacketID = srvPacketID, LogID = 100 + srvPacketID, UnixTime = 1000 + srvPacketID, Latitude = 55.5, Longitude = 37.25,
                Speed = 4, Direction = 5, Altitude = 6, Valid = 1, Sensor1 = 11, Sensor8 = 18, Events = 7, WhatIs = 2,
                Acceleration = 21, Satellites = 22, RssiGsm = 23, SensorsSet = 24, Voltage = 25, DGPS = 26, Sensors = 27,
            };
        }
    }
}
