-- The old sync file that sat beside a tree before 20160921 (encrypted with Password3); dates are datetime text.
CREATE TABLE Person(FtmId INTEGER, AmtId TEXT, FamilySearchId TEXT, CreateDate DATETIME, ModifyDate DATETIME);
CREATE TABLE Relationship(FtmId TEXT, AmtId TEXT, PersonId INTEGER, OtherId INTEGER, OwnerId INTEGER, Type INTEGER, CreateDate DATETIME, ModifyDate DATETIME);
CREATE TABLE Fact(FtmId TEXT, AmtId TEXT, OwnerId INTEGER, CreateDate DATETIME, ModifyDate DATETIME);
CREATE TABLE FactDelete(FtmId TEXT, AmtId TEXT, OwnerId INTEGER, CreateDate DATETIME, ModifyDate DATETIME);
CREATE TABLE Weblink(FtmId TEXT, AmtId TEXT, OwnerId INTEGER, CreateDate DATETIME, ModifyDate DATETIME);
CREATE TABLE Note(FtmId INTEGER, AmtId TEXT, OwnerId INTEGER, OwnerType INTEGER, IsResearchNote INTEGER, IsPrivate INTEGER, CreateDate DATETIME, ModifyDate DATETIME);
CREATE TABLE Repository(FtmId INTEGER, AmtId TEXT, CreateDate DATETIME, ModifyDate DATETIME);
CREATE TABLE Source(FtmId INTEGER, AmtId TEXT, CreateDate DATETIME, ModifyDate DATETIME);
CREATE TABLE Citation(FtmId TEXT, AmtId TEXT, OwnerId INTEGER, CitationId TEXT, CreateDate DATETIME, ModifyDate DATETIME);
CREATE TABLE CitationReference(FtmId TEXT, AmtId TEXT, PersonId INTEGER, FactId INTEGER, CitationId TEXT, CreateDate DATETIME, ModifyDate DATETIME);
CREATE TABLE Artifact(FtmId INTEGER, AmtId TEXT, Size INTEGER, CreateDate DATETIME, ModifyDate DATETIME);
CREATE TABLE ArtifactReference(FtmId TEXT, AmtId TEXT, PersonId INTEGER, OwnerId INTEGER, Type INTEGER, CreateDate DATETIME, ModifyDate DATETIME);
CREATE TABLE Media(Path TEXT, State INTEGER, Attempts INTEGER, AMTId TEXT, LastAttemptDate DATETIME, DownloadUrl TEXT, UserDocStoreFileId TEXT,
    FtmMediaId INTEGER, EndpointType INTEGER, CreateDate DATETIME, ModifyDate DATETIME);
CREATE TABLE Setting(ID INTEGER PRIMARY KEY, Name TEXT, StringValue TEXT, CreateDate DATETIME, ModifyDate DATETIME);
CREATE TABLE State(FileId TEXT, FtmId TEXT, TreeId TEXT, TreeName TEXT, TreeRights INTEGER, LocaleId TEXT, TreeModified DATETIME,
    SyncStatus INTEGER, SyncType INTEGER, SyncStart DATETIME, SyncEnd DATETIME, LastSync DATETIME, ErrorCode INTEGER, ErrorMessage TEXT,
    IsSyncing INTEGER, HintsSyncState INTEGER);

INSERT INTO Person VALUES (1, 'amt-p1', 'FS-1', '2015-06-01 10:00:00', '2015-06-02 10:00:00'),
    (2, 'amt-p2', NULL, '1960-01-01 00:00:00', '2045-01-01 00:00:00');
INSERT INTO Relationship VALUES ('2_1_5_1', 'amt-r1', NULL, 1, NULL, 1, '2015-06-01 10:00:00', '2015-06-01 10:00:00');
INSERT INTO Fact VALUES ('7_2_3', 'amt-f1', NULL, '2015-06-01 10:00:00', '2015-06-01 10:00:00');
INSERT INTO FactDelete VALUES ('9_9_9', 'amt-fd', 9, '2015-06-01 10:00:00', '2015-06-01 10:00:00');
INSERT INTO Weblink VALUES ('1_w', 'amt-w', 1, '2015-06-01 10:00:00', '2015-06-01 10:00:00');
INSERT INTO Note VALUES (1, 'amt-n1', 1, 5, 0, 0, '2015-06-01 10:00:00', '2015-06-01 10:00:00');
INSERT INTO Repository VALUES (1, 'amt-rep', '2015-06-01 10:00:00', '2015-06-01 10:00:00');
INSERT INTO Source VALUES (1, 'amt-s1', '2015-06-01 10:00:00', '2015-06-01 10:00:00');
INSERT INTO Citation VALUES ('1_4', 'amt-c1', NULL, 'cit-1', '2015-06-01 10:00:00', '2015-06-01 10:00:00'),
    ('1_4', 'amt-c1-again', NULL, 'cit-1', '2015-06-01 10:00:00', '2015-06-01 10:00:00');
INSERT INTO CitationReference VALUES ('1_1_1', 'amt-cr1', 1, 1, 'cit-1', '2015-06-01 10:00:00', '2015-06-01 10:00:00'),
    ('1_1_2', 'amt-cr2', 1, 1, 'cit-gone', '2015-06-01 10:00:00', '2015-06-01 10:00:00');
INSERT INTO Artifact VALUES (1, 'amt-a1', 2048, '2015-06-01 10:00:00', '2015-06-01 10:00:00');
INSERT INTO ArtifactReference VALUES ('1_1', 'amt-ar1', 1, 1, 1, '2015-06-01 10:00:00', '2015-06-01 10:00:00');
INSERT INTO Media VALUES ('photo.jpg', 2, 3, 'amt-m1', '2015-06-03 00:00:00', 'https://media.invalid/1', 'doc-1', 1, 1, '2015-06-01 10:00:00', '2015-06-01 10:00:00');
INSERT INTO Setting VALUES (1, 'LastUser', 'anna', '2015-06-01 10:00:00', '2015-06-01 10:00:00');
INSERT INTO State VALUES ('file-1', 'ftm-1', '4242', 'Berg family', 1, 'en-US', '2015-06-05 00:00:00', 0, 1,
    '2015-06-04 00:00:00', '2015-06-04 00:05:00', '2015-06-04 00:05:00', 0, NULL, 0, 0);
