-- A family with neither partner and no child is empty.
DELETE FROM Relationship WHERE Person1ID IS NULL AND Person2ID IS NULL
    AND ID NOT IN (SELECT RelationshipID FROM ChildRelationship WHERE RelationshipID IS NOT NULL);
