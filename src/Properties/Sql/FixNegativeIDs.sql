-- People with a negative ID move to fresh IDs past the highest ID and sequence; what names them follows.
CREATE TEMP TABLE NegativePersonIDs(OldID INTEGER PRIMARY KEY, NewID INTEGER);
INSERT INTO NegativePersonIDs(OldID, NewID)
SELECT ID, MAX(IFNULL((SELECT MAX(ID) FROM Person), 0), IFNULL((SELECT seq FROM sqlite_sequence WHERE name = 'Person'), 0))
    + ROW_NUMBER() OVER (ORDER BY ID DESC)
FROM Person WHERE ID < 0;
UPDATE Person SET ID = (SELECT NewID FROM NegativePersonIDs WHERE OldID = Person.ID) WHERE ID < 0;
UPDATE sqlite_sequence SET seq = (SELECT MAX(ID) FROM Person) WHERE name = 'Person' AND seq < (SELECT MAX(ID) FROM Person);
UPDATE ChildRelationship SET PersonID = (SELECT NewID FROM NegativePersonIDs WHERE OldID = PersonID) WHERE PersonID < 0;
UPDATE Relationship SET Person1ID = (SELECT NewID FROM NegativePersonIDs WHERE OldID = Person1ID) WHERE Person1ID < 0;
UPDATE Relationship SET Person2ID = (SELECT NewID FROM NegativePersonIDs WHERE OldID = Person2ID) WHERE Person2ID < 0;
UPDATE PersonExternal SET PersonID = (SELECT NewID FROM NegativePersonIDs WHERE OldID = PersonID) WHERE PersonID < 0;
UPDATE Fact SET LinkID = (SELECT NewID FROM NegativePersonIDs WHERE OldID = LinkID) WHERE LinkTableID = 5 AND LinkID < 0;
UPDATE Note SET LinkID = (SELECT NewID FROM NegativePersonIDs WHERE OldID = LinkID) WHERE LinkTableID = 5 AND LinkID < 0;
UPDATE MediaLink SET LinkID = (SELECT NewID FROM NegativePersonIDs WHERE OldID = LinkID) WHERE LinkTableID = 5 AND LinkID < 0;
UPDATE SourceLink SET LinkID = (SELECT NewID FROM NegativePersonIDs WHERE OldID = LinkID) WHERE LinkTableID = 5 AND LinkID < 0;
UPDATE TagLink SET LinkID = (SELECT NewID FROM NegativePersonIDs WHERE OldID = LinkID) WHERE LinkTableID = 5 AND LinkID < 0;
DROP TABLE NegativePersonIDs;
