-- Deletions that the last sync already carried are forgotten.
DELETE FROM Deleted WHERE DeleteDate <= (SELECT LastSync FROM SyncVersion);
