-- The example's source table, dbo.Orders of database Sales, in the SQL Server stand-in:
-- sqlite3 example-server/Sales/dbo.db < stubs/example.sql
DROP TABLE IF EXISTS Orders;
CREATE TABLE Orders (OrderId int NOT NULL, Customer varchar(50), Amount decimal(18,2), OrderDate datetime);
INSERT INTO Orders VALUES
  (1, 'Ada', 120.50, '2024-03-01 09:15:00'),
  (2, 'Grace', 75.00, '2024-03-01 11:40:00'),
  (3, 'Linus', 310.25, '2024-03-02 16:05:00');
