UPDATE Fact SET Sort1 = SORT1_FROM_DATE(NULL), Sort2 = NULL, Modifier1 = 0, Modifier2 = NULL WHERE Date IS NULL OR TRIM(Date) = '';
