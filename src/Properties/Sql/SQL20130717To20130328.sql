-- The name back to "Given /Family/ Suffix"; the converter fills LastNameFirst from it.
ALTER TABLE Person ADD COLUMN Name TEXT;
ALTER TABLE Person ADD COLUMN LastNameFirst TEXT;
UPDATE Person SET Name = ENCODE_PERSON_NAME(GivenName, FamilyName, NameSuffix), LastNameFirst = '';
ALTER TABLE Person DROP COLUMN GivenName;
ALTER TABLE Person DROP COLUMN FamilyName;
ALTER TABLE Person DROP COLUMN NameSuffix;
ALTER TABLE Person DROP COLUMN FullName;
ALTER TABLE Person DROP COLUMN FullNameReversed;
