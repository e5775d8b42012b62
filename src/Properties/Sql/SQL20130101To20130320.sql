-- #131: ChildRelationship keeps its uniqueness as a table constraint instead of a unique index.
CREATE TABLE ChildRelationship_New(ID INTEGER PRIMARY KEY AUTOINCREMENT, PersonID INTEGER, RelationshipID INTEGER, Preferred INTEGER DEFAULT 0,
    UNIQUE(PersonID, RelationshipID));
INSERT INTO ChildRelationship_New(ID, PersonID, RelationshipID, Preferred) SELECT ID, PersonID, RelationshipID, Preferred FROM ChildRelationship;
DROP TABLE ChildRelationship;
ALTER TABLE ChildRelationship_New RENAME TO ChildRelationship;

-- Tags replace the media and task categories; a tree may hold two categories of one name, so neither table is unique.
CREATE TABLE Tag(ID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, IsSystem INTEGER NOT NULL DEFAULT 0, TableID INTEGER NOT NULL,
    CreateDate DATETIME DEFAULT CURRENT_TIMESTAMP, UpdateDate DATETIME DEFAULT CURRENT_TIMESTAMP);
CREATE INDEX IX_Tag_Name ON Tag(Name);
CREATE INDEX IX_Tag_TableID ON Tag(TableID);
CREATE INDEX IX_Tag_UpdateDate ON Tag(UpdateDate);
CREATE TABLE TagLink(ID INTEGER PRIMARY KEY AUTOINCREMENT, TagID INTEGER NOT NULL, LinkID INTEGER NOT NULL, LinkTableID INTEGER NOT NULL,
    CreateDate DATETIME DEFAULT CURRENT_TIMESTAMP, UpdateDate DATETIME DEFAULT CURRENT_TIMESTAMP);
CREATE INDEX IX_TagLink_UpdateDate ON TagLink(UpdateDate);
