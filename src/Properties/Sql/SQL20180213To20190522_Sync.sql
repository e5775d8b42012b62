-- Media are synced again.
UPDATE Sync_Media SET State = 0, Attempts = 0;
