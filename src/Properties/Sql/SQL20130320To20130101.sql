-- ChildRelationship back to a unique index in place of the table constraint.
CREATE TABLE ChildRelationship_Old(ID INTEGER PRIMARY KEY AUTOINCREMENT, PersonID INTEGER, RelationshipID INTEGER, Preferred INTEGER DEFAULT 0);
INSERT INTO ChildRelationship_Old(ID, PersonID, RelationshipID, Preferred) SELECT ID, PersonID, RelationshipID, Preferred FROM ChildRelationship;
DROP TABLE ChildRelationship;
ALTER TABLE ChildRelationship_Old RENAME TO ChildRelationship;
CREATE UNIQUE INDEX IX_ChildRelationship_PersonRelationship ON ChildRelationship(PersonID, RelationshipID);

-- The category tables that the tags replaced.
CREATE TABLE Category(ID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT,
    CreateDate DATETIME DEFAULT CURRENT_TIMESTAMP, UpdateDate DATETIME DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE TaskCategory(ID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT,
    CreateDate DATETIME DEFAULT CURRENT_TIMESTAMP, UpdateDate DATETIME DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE FileCategoryRel(MediaFileID INTEGER, CategoryID INTEGER,
    CreateDate DATETIME DEFAULT CURRENT_TIMESTAMP, UpdateDate DATETIME DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE TaskCategoryRel(TaskID INTEGER, TaskCategoryID INTEGER,
    CreateDate DATETIME DEFAULT CURRENT_TIMESTAMP, UpdateDate DATETIME DEFAULT CURRENT_TIMESTAMP);
