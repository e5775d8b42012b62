-- Each kind of fact of a record has a preferred one: the lowest ID where none is.
UPDATE Fact SET Preferred = 1
WHERE ID IN (SELECT MIN(ID) FROM Fact GROUP BY LinkID, LinkTableID, FactTypeID HAVING MAX(IFNULL(Preferred, 0)) = 0);
