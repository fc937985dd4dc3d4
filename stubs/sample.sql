-- Sample settings for the start with the server stand-in (stubs/run-sample.sh): the ServiceInit
-- row points at the stand-in on 127.0.0.1:20500 (login tdm, password secret), and mobitels holds
-- the two teletracks of stubs/OnlineServer/sample.csv. Rows already there are kept.
INSERT IGNORE INTO ServiceInit (ServiceType_ID, A1, A2, A3, A4) VALUES (3, '127.0.0.1', 20500, 'tdm', 'secret');
INSERT IGNORE INTO mobitels (Mobitel_ID, DevIdShort, Is64, LastPacketID, LastPacketID64) VALUES
  (1, 'T032', 0, 0, 0),
  (2, 'T064', 1, 0, 0);
