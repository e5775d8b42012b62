-- A family has one preferred marriage: its lowest ID.
UPDATE Fact SET Preferred = 0
WHERE LinkTableID = 7 AND Preferred = 1 AND FactTypeID IN (SELECT ID FROM FactType WHERE Tag = 'MARR')
    AND ID > (SELECT MIN(f.ID) FROM Fact f WHERE f.LinkTableID = 7 AND f.LinkID = Fact.LinkID AND f.Preferred = 1
        AND f.FactTypeID IN (SELECT ID FROM FactType WHERE Tag = 'MARR'));
