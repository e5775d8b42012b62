-- A fact with ID 0 moves to the next ID past both the highest ID and Fact's sequence, so never to a deleted
-- fact's ID; the links to it follow, and the sequence is raised to it.
CREATE TEMP TABLE FactZeroID(NewID INTEGER);
INSERT INTO FactZeroID(NewID)
SELECT MAX(IFNULL((SELECT MAX(ID) FROM Fact), 0), IFNULL((SELECT seq FROM sqlite_sequence WHERE name = 'Fact'), 0)) + 1
WHERE EXISTS (SELECT 1 FROM Fact WHERE ID = 0);
UPDATE SourceLink SET LinkID = (SELECT NewID FROM FactZeroID) WHERE LinkTableID = 2 AND LinkID = 0 AND EXISTS (SELECT 1 FROM FactZeroID);
UPDATE Note SET LinkID = (SELECT NewID FROM FactZeroID) WHERE LinkTableID = 2 AND LinkID = 0 AND EXISTS (SELECT 1 FROM FactZeroID);
UPDATE MediaLink SET LinkID = (SELECT NewID FROM FactZeroID) WHERE LinkTableID = 2 AND LinkID = 0 AND EXISTS (SELECT 1 FROM FactZeroID);
UPDATE TagLink SET LinkID = (SELECT NewID FROM FactZeroID) WHERE LinkTableID = 2 AND LinkID = 0 AND EXISTS (SELECT 1 FROM FactZeroID);
UPDATE Fact SET ID = (SELECT NewID FROM FactZeroID) WHERE ID = 0;
UPDATE sqlite_sequence SET seq = (SELECT MAX(ID) FROM Fact) WHERE name = 'Fact' AND seq < (SELECT MAX(ID) FROM Fact);
DROP TABLE FactZeroID;
