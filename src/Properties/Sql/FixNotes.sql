DELETE FROM Note WHERE NoteText IS NULL OR TRIM(NoteText) = '';
