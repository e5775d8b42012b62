-- A preferred family must be one of the person's own: else the lowest one, else none.
UPDATE Person SET PreferredRelID = (SELECT MIN(r.ID) FROM Relationship r WHERE r.Person1ID = Person.ID OR r.Person2ID = Person.ID)
WHERE PreferredRelID IS NOT NULL
    AND PreferredRelID NOT IN (SELECT r.ID FROM Relationship r WHERE r.Person1ID = Person.ID OR r.Person2ID = Person.ID);
