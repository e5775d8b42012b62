-- A fact with ID 0 moves to the next free ID; the links to it follow first.
UPDATE SourceLink SET LinkID = (SELECT MAX(ID) + 1 FROM Fact) WHERE LinkTableID = 2 AND LinkID = 0 AND EXISTS (SELECT 1 FROM Fact WHERE ID = 0);
UPDATE Note SET LinkID = (SELECT MAX(ID) + 1 FROM Fact) WHERE LinkTableID = 2 AND LinkID = 0 AND EXISTS (SELECT 1 FROM Fact WHERE ID = 0);
UPDATE MediaLink SET LinkID = (SELECT MAX(ID) + 1 FROM Fact) WHERE LinkTableID = 2 AND LinkID = 0 AND EXISTS (SELECT 1 FROM Fact WHERE ID = 0);
UPDATE TagLink SET LinkID = (SELECT MAX(ID) + 1 FROM Fact) WHERE LinkTableID = 2 AND LinkID = 0 AND EXISTS (SELECT 1 FROM Fact WHERE ID = 0);
UPDATE Fact SET ID = (SELECT MAX(ID) + 1 FROM Fact) WHERE ID = 0;
