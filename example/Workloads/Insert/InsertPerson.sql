-- Inserts one person a command, built from data samples and macros.
$MODE: NonQuery
::set(name, ::ds(first_names))
CREATE TABLE IF NOT EXISTS People (Id TEXT PRIMARY KEY, Name TEXT, UpperName TEXT, City TEXT, Age INTEGER, Created TEXT);
INSERT INTO People (Id, Name, UpperName, City, Age, Created)
VALUES ('::guid', '::get(name)', '::toupper(::get(name))', '::ds(cities)', ::int(18, 90), '::date ::time');
