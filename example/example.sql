-- The rows the example needs that none of its steps creates: the default mandator's password rules
-- and one user of it.
INSERT INTO tblMandatorSettings (mandator_id, codekey, value) VALUES
  ('00000000-0000-0000-0000-000000000001', 'Password.MinLength', '8'),
  ('00000000-0000-0000-0000-000000000001', 'Password.MustContainDigits', 'true'),
  ('00000000-0000-0000-0000-000000000001', 'Password.MustContainUppercaseChars', 'true');
INSERT INTO tblUsers (mandator_id, descUserCn, firstname, lastname, Language_ID, status, statusStart)
  VALUES ('00000000-0000-0000-0000-000000000001', 'ada', 'Ada', 'Lovelace', 1031, 0, NOW());
