-- Owner and person ids that older syncs left empty are read from the composite FtmId.
UPDATE Sync_Fact SET OwnerId = SYNC_FACT_OWNERID_FROM_FTMID(FtmId) WHERE IFNULL(OwnerId, 0) = 0;
UPDATE Sync_Relationship SET PersonId = SYNC_RELATIONSHIP_PERSONID_FROM_FTMID(FtmId) WHERE IFNULL(PersonId, 0) = 0;
UPDATE Sync_Relationship SET OwnerId = SYNC_RELATIONSHIP_OWNERID_FROM_FTMID(FtmId) WHERE IFNULL(OwnerId, 0) = 0;
