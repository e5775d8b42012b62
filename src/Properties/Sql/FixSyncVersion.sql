-- The sync version moves from the settings into the sync state.
ALTER TABLE Sync_State ADD COLUMN SyncVersion INTEGER DEFAULT 0;
UPDATE Sync_State SET SyncVersion = IFNULL(CAST(@SettingsSyncVersion AS INTEGER), 0);
DELETE FROM Setting WHERE Name = 'SyncVersion';
