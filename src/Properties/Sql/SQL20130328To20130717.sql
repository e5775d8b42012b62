-- "Given /Family/ Suffix" and LastNameFirst become the name's parts and its two full forms.
ALTER TABLE Person ADD COLUMN GivenName TEXT;
ALTER TABLE Person ADD COLUMN FamilyName TEXT;
ALTER TABLE Person ADD COLUMN NameSuffix TEXT;
ALTER TABLE Person ADD COLUMN FullName TEXT;
ALTER TABLE Person ADD COLUMN FullNameReversed TEXT;
UPDATE Person SET
    GivenName = PERSON_GIVEN_NAME_CONVERT(Name),
    FamilyName = PERSON_FAMILY_NAME_CONVERT(Name),
    NameSuffix = PERSON_NAME_SUFFIX_CONVERT(Name),
    FullName = PERSON_FULL_NAME_CONVERT(Name),
    FullNameReversed = PERSON_TITLE_CONVERT(Name);
ALTER TABLE Person DROP COLUMN Name;
ALTER TABLE Person DROP COLUMN LastNameFirst;
