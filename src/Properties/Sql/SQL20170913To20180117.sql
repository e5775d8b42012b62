-- The crop of a person's picture, as JSON.
ALTER TABLE Person ADD COLUMN PreferredMediaFileCrop TEXT;
