-- The example's local database (MariaDB): what the example's platform parameters write into
CREATE TABLE orders(id VARCHAR(20) PRIMARY KEY, title VARCHAR(100), customer VARCHAR(50), engineer VARCHAR(100), state VARCHAR(20));
CREATE TABLE order_log(order_id VARCHAR(20), note VARCHAR(200));
CREATE TABLE oa_leave(id VARCHAR(20), person VARCHAR(50), days VARCHAR(10));
DELIMITER //
CREATE PROCEDURE proc_order_new(IN id VARCHAR(20), IN title VARCHAR(100), IN customer VARCHAR(50), OUT returnparm VARCHAR(2048))
BEGIN
  INSERT INTO orders(id, title, customer, state) VALUES(id, title, customer, '新建');
  SET returnparm = id;
END//
CREATE PROCEDURE proc_oa_leave(IN id VARCHAR(20), IN person VARCHAR(50), IN days VARCHAR(10), OUT returnparm VARCHAR(2048))
BEGIN
  INSERT INTO oa_leave VALUES(id, person, days);
  SET returnparm = id;
END//
DELIMITER ;
