-- A source is cited once per record: duplicates go and an index keeps it so.
DELETE FROM SourceLink WHERE ID NOT IN (SELECT MIN(ID) FROM SourceLink GROUP BY SourceID, LinkID, LinkTableID);
CREATE UNIQUE INDEX IF NOT EXISTS IX_SourceLink_Unique ON SourceLink(SourceID, LinkID, LinkTableID);
