-- Part of the stand-in for the Oracle server: Oracle's built-in functions that MariaDB lacks
-- and that the project's SQL calls. Loaded in sql_mode=ORACLE before the schema.
DELIMITER $$

-- trunc(date): the date without its time
CREATE OR REPLACE FUNCTION trunc(d IN DATE) RETURN DATE AS
BEGIN
  RETURN DATE(d);
END;
$$

-- to_date(text, format): Oracle's format elements yyyy mm dd hh24 mi ss; like Oracle, any
-- punctuation separates the fields and missing trailing fields are zero
CREATE OR REPLACE FUNCTION to_date(s IN VARCHAR2, fmt IN VARCHAR2) RETURN DATE AS
  t VARCHAR2(100);
  f VARCHAR2(100);
BEGIN
  t := REGEXP_REPLACE(TRIM(s), '[^0-9]+', '-');
  f := REGEXP_REPLACE(LOWER(fmt), '[^a-z0-9]+', '-');
  f := REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(f, 'yyyy', '%Y'), 'hh24', '%H'), 'mi', '%i'), 'ss', '%s'), 'mm', '%m'), 'dd', '%d');
  WHILE LENGTH(REGEXP_REPLACE(t, '[0-9]', '')) < LENGTH(REGEXP_REPLACE(f, '[^-]', '')) LOOP
    t := t || '-0';
  END LOOP;
  RETURN STR_TO_DATE(t, f);
END;
$$

DELIMITER ;
