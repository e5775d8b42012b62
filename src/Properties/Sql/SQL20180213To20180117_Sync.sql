-- The sync version back into the settings.
INSERT INTO Setting(Name, StringValue) SELECT 'SyncVersion', SyncVersion FROM Sync_State LIMIT 1;
ALTER TABLE Sync_State DROP COLUMN SyncVersion;
