-- Links whose either end is gone.
DELETE FROM ChildRelationship WHERE PersonID NOT IN (SELECT ID FROM Person) OR RelationshipID NOT IN (SELECT ID FROM Relationship);
DELETE FROM MediaLink WHERE MediaFileID NOT IN (SELECT ID FROM MediaFile);
DELETE FROM TagLink WHERE TagID NOT IN (SELECT ID FROM Tag);
DELETE FROM SourceLink WHERE SourceID NOT IN (SELECT ID FROM Source);
