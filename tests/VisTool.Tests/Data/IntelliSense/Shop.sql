-- The database of the IntelliSense tests' application; the OleDb stand-in makes Shop.db from it.
CREATE TABLE Customer (CustomerID INT PRIMARY KEY, CustName TEXT, City TEXT);
CREATE TABLE Orders (OrderID INT PRIMARY KEY, CustomerID INT, Amount DOUBLE);
INSERT INTO Customer VALUES (1, 'Ann', 'Aarhus');
INSERT INTO Orders VALUES (1, 1, 12.5);
