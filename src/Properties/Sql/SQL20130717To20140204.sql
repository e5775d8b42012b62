-- Facts get sort keys and modifiers from their date text; people sort by their birth year.
ALTER TABLE Fact ADD COLUMN Sort1 INTEGER;
ALTER TABLE Fact ADD COLUMN Sort2 INTEGER;
ALTER TABLE Fact ADD COLUMN Modifier1 INTEGER;
ALTER TABLE Fact ADD COLUMN Modifier2 INTEGER;
UPDATE Fact SET
    Sort1 = SORT1_FROM_DATE(Date),
    Sort2 = SORT2_FROM_DATE(Date),
    Modifier1 = MODIFIER1_FROM_DATE(Date),
    Modifier2 = MODIFIER2_FROM_DATE(Date);
ALTER TABLE Person ADD COLUMN DateSort INTEGER;
UPDATE Person SET DateSort = YEAR_FROM_DATE((SELECT f.Date FROM Fact f JOIN FactType ft ON ft.ID = f.FactTypeID
    WHERE f.LinkID = Person.ID AND f.LinkTableID = 5 AND f.Preferred = 1 AND ft.Tag = 'BIRT' ORDER BY f.ID LIMIT 1));
