-- The sync state moves from the old sync file into the tree; dates are unix seconds.
CREATE TABLE Sync_Person(FtmId INTEGER, AmtId TEXT, FamilySearchId TEXT, CreateDate INTEGER, ModifyDate INTEGER);
CREATE TABLE Sync_Relationship(FtmId TEXT, AmtId TEXT, PersonId INTEGER, OtherId INTEGER, OwnerId INTEGER, Type INTEGER, CreateDate INTEGER, ModifyDate INTEGER);
CREATE TABLE Sync_Fact(FtmId TEXT, AmtId TEXT, OwnerId INTEGER, CreateDate INTEGER, ModifyDate INTEGER);
CREATE TABLE Sync_FactDelete(FtmId TEXT, AmtId TEXT, OwnerId INTEGER, CreateDate INTEGER, ModifyDate INTEGER);
CREATE TABLE Sync_Weblink(FtmId TEXT, AmtId TEXT, OwnerId INTEGER, CreateDate INTEGER, ModifyDate INTEGER);
CREATE TABLE Sync_Note(FtmId INTEGER, AmtId TEXT, OwnerId INTEGER, OwnerType INTEGER, IsResearchNote INTEGER, IsPrivate INTEGER, CreateDate INTEGER, ModifyDate INTEGER);
CREATE TABLE Sync_Repository(FtmId INTEGER, AmtId TEXT, CreateDate INTEGER, ModifyDate INTEGER);
CREATE TABLE Sync_Source(FtmId INTEGER, AmtId TEXT, CreateDate INTEGER, ModifyDate INTEGER);
CREATE TABLE Sync_Citation(FtmId TEXT, AmtId TEXT, OwnerId INTEGER, CitationId TEXT, CreateDate INTEGER, ModifyDate INTEGER);
CREATE TABLE Sync_CitationReference(FtmId TEXT, AmtId TEXT, PersonId INTEGER, FactId INTEGER, CitationId TEXT, CreateDate INTEGER, ModifyDate INTEGER);
CREATE TABLE Sync_Artifact(FtmId INTEGER, AmtId TEXT, Size INTEGER, CreateDate INTEGER, ModifyDate INTEGER);
CREATE TABLE Sync_ArtifactReference(FtmId TEXT, AmtId TEXT, PersonId INTEGER, OwnerId INTEGER, Type INTEGER, CreateDate INTEGER, ModifyDate INTEGER);
CREATE TABLE Sync_Media(ID INTEGER PRIMARY KEY AUTOINCREMENT, Path TEXT, State INTEGER, Attempts INTEGER, AMTId TEXT, LastAttemptDate INTEGER,
    DownloadUrl TEXT, UserDocStoreFileId TEXT, FtmMediaId INTEGER, EndpointType INTEGER, CreateDate INTEGER, ModifyDate INTEGER);
CREATE TABLE Sync_Setting(ID INTEGER PRIMARY KEY, Name TEXT, StringValue TEXT, CreateDate INTEGER, ModifyDate INTEGER);
CREATE TABLE Sync_State(FileId TEXT, FtmId TEXT, TreeId TEXT, TreeName TEXT, TreeRights INTEGER, LocaleId TEXT, TreeModified INTEGER,
    SyncStatus INTEGER, SyncType INTEGER, SyncStart INTEGER, SyncEnd INTEGER, LastSync INTEGER, ErrorCode INTEGER, ErrorMessage TEXT,
    IsSyncing INTEGER, HintsSyncState INTEGER);

-- A synced tree records what it deletes, for the next sync.
CREATE TRIGGER Deleted_Person AFTER DELETE ON Person BEGIN INSERT INTO Deleted(TableName, DeletedID, DeleteDate) VALUES ('Person', old.ID, strftime('%s', 'now')); END;
CREATE TRIGGER Deleted_Relationship AFTER DELETE ON Relationship BEGIN INSERT INTO Deleted(TableName, DeletedID, DeleteDate) VALUES ('Relationship', old.ID, strftime('%s', 'now')); END;
CREATE TRIGGER Deleted_Fact AFTER DELETE ON Fact BEGIN INSERT INTO Deleted(TableName, DeletedID, DeleteDate) VALUES ('Fact', old.ID, strftime('%s', 'now')); END;
CREATE TRIGGER Deleted_Note AFTER DELETE ON Note BEGIN INSERT INTO Deleted(TableName, DeletedID, DeleteDate) VALUES ('Note', old.ID, strftime('%s', 'now')); END;
CREATE TRIGGER Deleted_Source AFTER DELETE ON Source BEGIN INSERT INTO Deleted(TableName, DeletedID, DeleteDate) VALUES ('Source', old.ID, strftime('%s', 'now')); END;
CREATE TRIGGER Deleted_MediaFile AFTER DELETE ON MediaFile BEGIN INSERT INTO Deleted(TableName, DeletedID, DeleteDate) VALUES ('MediaFile', old.ID, strftime('%s', 'now')); END;
