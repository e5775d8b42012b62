ALTER TABLE Person DROP COLUMN PreferredMediaFileCrop;
