-- TDataMngr database schema (MariaDB / MySQL). Loaded by setup.sh; safe to load again: tables
-- are kept, procedures are made anew.

CREATE TABLE IF NOT EXISTS mobitels (
  Mobitel_ID INT NOT NULL PRIMARY KEY,
  DevIdShort VARCHAR(4) NOT NULL DEFAULT '',
  Is64 TINYINT UNSIGNED NOT NULL DEFAULT 0,
  LastPacketID BIGINT NOT NULL DEFAULT 0,
  LastPacketID64 BIGINT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS ServiceInit (
  ServiceType_ID INT NOT NULL PRIMARY KEY,
  A1 VARCHAR(255) NULL,
  A2 INT NULL,
  A3 VARCHAR(255) NULL,
  A4 VARCHAR(255) NULL
);

CREATE TABLE IF NOT EXISTS datagpslost_on (
  Mobitel_ID INT NOT NULL,
  Begin_SrvPacketID BIGINT NOT NULL,
  End_SrvPacketID BIGINT NOT NULL,
  PRIMARY KEY (Mobitel_ID, Begin_SrvPacketID)
);

CREATE TABLE IF NOT EXISTS datagpsbuffer_on (
  Mobitel_ID INT NOT NULL,
  LogID INT NOT NULL,
  UnixTime INT NOT NULL,
  Latitude DOUBLE NOT NULL,
  Longitude DOUBLE NOT NULL,
  Speed INT NOT NULL,
  Direction INT NOT NULL,
  Altitude INT NOT NULL,
  Valid INT NOT NULL,
  Sensor1 INT NOT NULL,
  Sensor2 INT NOT NULL,
  Sensor3 INT NOT NULL,
  Sensor4 INT NOT NULL,
  Sensor5 INT NOT NULL,
  Sensor6 INT NOT NULL,
  Sensor7 INT NOT NULL,
  Sensor8 INT NOT NULL,
  `Events` BIGINT NOT NULL,
  whatIs INT NOT NULL,
  SrvPacketID BIGINT NOT NULL
);

CREATE TABLE IF NOT EXISTS datagps LIKE datagpsbuffer_on;

CREATE TABLE IF NOT EXISTS datagpsbuffer_on64 (
  Mobitel_ID INT NOT NULL,
  LogID INT NOT NULL,
  Latitude DOUBLE NOT NULL,
  Longitude DOUBLE NOT NULL,
  Direction INT NOT NULL,
  Acceleration INT NOT NULL,
  UnixTime INT NOT NULL,
  Speed INT NOT NULL,
  Valid INT NOT NULL,
  Satellites INT NOT NULL,
  RssiGsm INT NOT NULL,
  `Events` BIGINT NOT NULL,
  SensorsSet INT NOT NULL,
  Voltage INT NOT NULL,
  DGPS INT NOT NULL,
  Sensors BIGINT NOT NULL,
  SrvPacketID BIGINT NOT NULL
);

CREATE TABLE IF NOT EXISTS datagps64 LIKE datagpsbuffer_on64;

DROP PROCEDURE IF EXISTS OnListMobitelConfig64;
DROP PROCEDURE IF EXISTS OnDeleteLostRange;
DROP PROCEDURE IF EXISTS OnTransferBuffer;
DROP PROCEDURE IF EXISTS OnTransferBuffer64;

DELIMITER //

CREATE PROCEDURE OnListMobitelConfig64()
BEGIN
  SELECT DevIdShort, Mobitel_ID AS MobitelID, Is64, LastPacketID, LastPacketID64 FROM mobitels;
END //

CREATE PROCEDURE OnDeleteLostRange(IN MobitelID INT, IN BeginSrvPacketID BIGINT)
BEGIN
  DELETE FROM datagpslost_on WHERE Mobitel_ID = MobitelID AND Begin_SrvPacketID = BeginSrvPacketID;
END //

CREATE PROCEDURE OnTransferBuffer()
BEGIN
  INSERT INTO datagps SELECT * FROM datagpsbuffer_on;
  UPDATE mobitels m JOIN (SELECT Mobitel_ID, MAX(SrvPacketID) AS MaxID FROM datagpsbuffer_on GROUP BY Mobitel_ID) b
    ON b.Mobitel_ID = m.Mobitel_ID
    SET m.LastPacketID = GREATEST(m.LastPacketID, b.MaxID);
  DELETE FROM datagpsbuffer_on;
END //

CREATE PROCEDURE OnTransferBuffer64()
BEGIN
  INSERT INTO datagps64 SELECT * FROM datagpsbuffer_on64;
  UPDATE mobitels m JOIN (SELECT Mobitel_ID, MAX(SrvPacketID) AS MaxID FROM datagpsbuffer_on64 GROUP BY Mobitel_ID) b
    ON b.Mobitel_ID = m.Mobitel_ID
    SET m.LastPacketID64 = GREATEST(m.LastPacketID64, b.MaxID);
  DELETE FROM datagpsbuffer_on64;
END //

DELIMITER ;
