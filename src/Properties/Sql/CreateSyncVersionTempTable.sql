-- The last sync time, in unix seconds like the sync tables' dates (NULL when unknown).
DROP TABLE IF EXISTS temp.SyncVersion;
CREATE TEMP TABLE SyncVersion(LastSync INTEGER);
INSERT INTO SyncVersion(LastSync) VALUES (CAST(strftime('%s', @lastSync) AS INTEGER));
