UPDATE Sync_Citation SET OwnerId = SYNC_CITATION_OWNERID_FROM_FTMID(FtmId) WHERE IFNULL(OwnerId, 0) = 0;
DELETE FROM Sync_CitationReference WHERE CitationId IS NULL OR CitationId NOT IN (SELECT CitationId FROM Sync_Citation WHERE CitationId IS NOT NULL);
