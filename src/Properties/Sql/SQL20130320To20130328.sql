-- The preferred child relationship is now ChildRelationship.Preferred.
ALTER TABLE Person DROP COLUMN PreferredChildRelID;
