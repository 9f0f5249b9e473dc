CREATE DATABASE IF NOT EXISTS calnoto CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS calnoto_power CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'calnoto'@'%' IDENTIFIED BY 'calnoto';
GRANT ALL ON calnoto.* TO 'calnoto'@'%';
GRANT ALL ON calnoto_power.* TO 'calnoto'@'%';

CREATE TABLE IF NOT EXISTS calnoto_power.s_select (userid INT, tablename VARCHAR(50), id INT);

USE calnoto;
CREATE TABLE IF NOT EXISTS b_style (id INT PRIMARY KEY, styleid VARCHAR(50), stylename VARCHAR(100));
CREATE TABLE IF NOT EXISTS b_size (id INT PRIMARY KEY, sizeid VARCHAR(20), showorder INT);
CREATE TABLE IF NOT EXISTS b_depot (id INT PRIMARY KEY, depotid VARCHAR(50), depotname VARCHAR(100), region VARCHAR(50));
CREATE TABLE IF NOT EXISTS b_clothing (id BIGINT PRIMARY KEY, style_id INT, color_id INT, size_id INT);
CREATE TABLE IF NOT EXISTS d_stock (depot_id INT, clothing_id BIGINT, nums INT, PRIMARY KEY (depot_id, clothing_id));
CREATE TABLE IF NOT EXISTS c_next_stockshare_style (style_id INT PRIMARY KEY, username VARCHAR(50), createtime DATETIME);
CREATE TABLE IF NOT EXISTS c_next_stockshare_depot (depot_id INT PRIMARY KEY, username VARCHAR(50), createtime DATETIME);
CREATE TABLE IF NOT EXISTS c_next_stockshare (clothing_id BIGINT PRIMARY KEY, nums INT);
CREATE TABLE IF NOT EXISTS c_next_stockshare_hjhistory (id BIGINT AUTO_INCREMENT PRIMARY KEY, mark INT DEFAULT 0, itemname VARCHAR(50),
  bill_code VARCHAR(50), clothing_id BIGINT, nums INT, online_time DATETIME, comment VARCHAR(200));

DELIMITER //
-- ids NULL: every clothing
CREATE OR REPLACE PROCEDURE proc_calc_stock_share_bill(ids TEXT)
BEGIN
  DELETE FROM c_next_stockshare WHERE (ids IS NULL OR FIND_IN_SET(clothing_id, ids))
    AND clothing_id NOT IN (SELECT c.id FROM b_clothing c INNER JOIN c_next_stockshare_style s ON s.style_id = c.style_id);
  INSERT INTO c_next_stockshare (clothing_id, nums)
  SELECT c.id, IFNULL((SELECT SUM(d.nums) FROM d_stock d INNER JOIN c_next_stockshare_depot p ON p.depot_id = d.depot_id WHERE d.clothing_id = c.id), 0)
    - IFNULL((SELECT SUM(h.nums) FROM c_next_stockshare_hjhistory h WHERE h.mark = 1 AND h.clothing_id = c.id), 0)
  FROM b_clothing c INNER JOIN c_next_stockshare_style s ON s.style_id = c.style_id
  WHERE ids IS NULL OR FIND_IN_SET(c.id, ids)
  ON DUPLICATE KEY UPDATE nums = VALUES(nums);
END//
CREATE OR REPLACE PROCEDURE proc_calc_stock_share() BEGIN CALL proc_calc_stock_share_bill(NULL); END//
DELIMITER ;
