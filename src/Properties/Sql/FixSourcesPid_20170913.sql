-- A source without its master source goes, with its citations.
DELETE FROM SourceLink WHERE SourceID IN (SELECT ID FROM Source WHERE MasterSourceID IS NULL OR MasterSourceID NOT IN (SELECT ID FROM MasterSource));
DELETE FROM Source WHERE MasterSourceID IS NULL OR MasterSourceID NOT IN (SELECT ID FROM MasterSource);
