-- The journal of changes, so that the converter's own changes are journaled.
CREATE TABLE IF NOT EXISTS Journal(ID INTEGER PRIMARY KEY AUTOINCREMENT, Version TEXT, InternalVersion INTEGER, Time INTEGER, Type INTEGER,
    TableName TEXT, OID TEXT, ValuesData TEXT);
CREATE TABLE IF NOT EXISTS Versions(InternalVersion INTEGER, Version TEXT);
INSERT INTO Versions(InternalVersion, Version) SELECT 1, GENERATE_UID() WHERE NOT EXISTS (SELECT 1 FROM Versions);
