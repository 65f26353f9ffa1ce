-- Reads the newest people back, on two threads.
$THREADS: 2
CREATE TABLE IF NOT EXISTS People (Id TEXT PRIMARY KEY, Name TEXT, UpperName TEXT, City TEXT, Age INTEGER, Created TEXT);
SELECT Name, City, Age, Created FROM People ORDER BY Created DESC LIMIT 10;
