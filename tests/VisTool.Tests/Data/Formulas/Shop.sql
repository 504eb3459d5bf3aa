-- The formula tests' database: the OleDb stand-in makes Shop.db from this script.
CREATE TABLE Customer (CustID INT PRIMARY KEY, Name TEXT, City TEXT);
CREATE TABLE Orders (OrderID INTEGER PRIMARY KEY, CustID INT, Amount DOUBLE, Note TEXT);
CREATE TABLE Fee (FeeID INT PRIMARY KEY, Charge CURRENCY);

INSERT INTO Customer VALUES (1, 'Alma', 'Aarhus');
INSERT INTO Customer VALUES (2, 'Bo', 'Odense');
INSERT INTO Customer VALUES (3, 'Cai', 'Aarhus');

INSERT INTO Orders VALUES (1, 1, 10.5, 'first');
INSERT INTO Orders VALUES (2, 1, 20, NULL);
INSERT INTO Orders VALUES (3, 2, 5, 'small');
INSERT INTO Orders VALUES (4, 2, 7.5, NULL);
INSERT INTO Orders VALUES (5, 2, 2, NULL);

INSERT INTO Fee VALUES (1, -2.5);
