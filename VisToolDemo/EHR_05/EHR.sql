-- The demo's database. The OleDb stand-in (stubs/OleDb.cs) makes EHR.db from this script when
-- EHR.db is missing.
CREATE TABLE Ward (WardID INTEGER PRIMARY KEY, WardName TEXT);
CREATE TABLE Patient (PatientID INTEGER PRIMARY KEY, Name TEXT, Born DATETIME, WardID INT);

INSERT INTO Ward VALUES (1, 'Cardiology');
INSERT INTO Ward VALUES (2, 'Oncology');

INSERT INTO Patient VALUES (1, 'Alice Hansen', '1948-03-12 00:00:00', 1);
INSERT INTO Patient VALUES (2, 'Bent Olsen', '1961-11-02 00:00:00', 2);
INSERT INTO Patient VALUES (3, 'Carla Jensen', '1975-06-30 00:00:00', 1);
INSERT INTO Patient VALUES (4, 'David Berg', '1983-01-19 00:00:00', 2);
