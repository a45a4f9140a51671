-- Sample data for the analytics-service replacement (stand-in for testing and the demo host).
-- Country codes are the world map's keys; region codes are the sa-all / my-all map keys.
CREATE TABLE countries (code TEXT PRIMARY KEY, name TEXT NOT NULL, name_ar TEXT);
CREATE TABLE regions (code TEXT PRIMARY KEY, name TEXT NOT NULL, name_ar TEXT,
    country_code TEXT NOT NULL REFERENCES countries(code));
CREATE TABLE products (id INTEGER PRIMARY KEY, name TEXT NOT NULL, category TEXT NOT NULL);
CREATE TABLE order_statuses (code TEXT PRIMARY KEY, name TEXT NOT NULL, name_ar TEXT);
CREATE TABLE orders (id INTEGER PRIMARY KEY, order_date DATE NOT NULL, quantity INTEGER NOT NULL,
    amount REAL NOT NULL, product_id INTEGER NOT NULL REFERENCES products(id),
    country_code TEXT NOT NULL REFERENCES countries(code), region_code TEXT REFERENCES regions(code),
    status TEXT NOT NULL REFERENCES order_statuses(code));

INSERT INTO countries VALUES
('sa', 'Saudi Arabia', 'السعودية'), ('my', 'Malaysia', 'ماليزيا'), ('ae', 'United Arab Emirates', 'الإمارات'),
('eg', 'Egypt', 'مصر'), ('us', 'United States', 'الولايات المتحدة'), ('gb', 'United Kingdom', 'المملكة المتحدة');
INSERT INTO regions VALUES
('sa-ri', 'Riyadh', 'الرياض', 'sa'), ('sa-mk', 'Makkah', 'مكة المكرمة', 'sa'), ('sa-sh', 'Eastern Province', 'المنطقة الشرقية', 'sa'),
('sa-md', 'Madinah', 'المدينة المنورة', 'sa'), ('my-sl', 'Selangor', 'سلانغور', 'my'), ('my-kl', 'Kuala Lumpur', 'كوالالمبور', 'my'),
('my-jh', 'Johor', 'جوهور', 'my'), ('my-pg', 'Penang', 'بينانغ', 'my');
INSERT INTO products VALUES
(1, 'Desk lamp', 'Furniture'), (2, 'Laptop', 'Electronics'), (3, 'Notebook pack', 'Stationery'),
(4, 'Monitor', 'Electronics'), (5, 'Pen set', 'Stationery'), (6, 'Office chair', 'Furniture');
INSERT INTO order_statuses VALUES ('P', 'Pending', 'قيد الانتظار'), ('S', 'Shipped', 'تم الشحن'), ('C', 'Cancelled', 'ملغى');
INSERT INTO orders VALUES
(1, '2025-01-11', 7, 5950.0, 2, 'us', NULL, 'S'),
(2, '2025-01-03', 2, 25.5, 5, 'my', 'my-kl', 'C'),
(3, '2025-02-02', 4, 51.0, 5, 'sa', 'sa-ri', 'S'),
(4, '2025-02-14', 2, 620.0, 4, 'sa', 'sa-md', 'S'),
(5, '2025-03-18', 1, 310.0, 4, 'eg', NULL, 'S'),
(6, '2025-04-08', 1, 640.0, 6, 'eg', NULL, 'C'),
(7, '2025-04-13', 4, 480.0, 1, 'sa', 'sa-ri', 'C'),
(8, '2025-05-28', 5, 4250.0, 2, 'my', 'my-jh', 'S'),
(9, '2025-05-18', 5, 600.0, 1, 'ae', NULL, 'S'),
(10, '2025-06-04', 4, 51.0, 5, 'my', 'my-kl', 'S'),
(11, '2025-07-18', 2, 1280.0, 6, 'eg', NULL, 'S'),
(12, '2025-07-20', 8, 6800.0, 2, 'us', NULL, 'C'),
(13, '2025-08-14', 8, 364.0, 3, 'eg', NULL, 'P'),
(14, '2025-08-12', 4, 182.0, 3, 'sa', 'sa-sh', 'S'),
(15, '2025-09-03', 5, 63.75, 5, 'ae', NULL, 'P'),
(16, '2025-10-11', 8, 5120.0, 6, 'my', 'my-sl', 'C'),
(17, '2025-10-03', 9, 1080.0, 1, 'my', 'my-jh', 'S'),
(18, '2025-11-25', 3, 136.5, 3, 'my', 'my-pg', 'P'),
(19, '2025-11-02', 2, 1280.0, 6, 'ae', NULL, 'C'),
(20, '2025-12-26', 6, 273.0, 3, 'gb', NULL, 'S'),
(21, '2026-01-20', 8, 2480.0, 4, 'sa', 'sa-mk', 'S'),
(22, '2026-01-09', 2, 620.0, 4, 'sa', 'sa-ri', 'S'),
(23, '2026-02-21', 8, 102.0, 5, 'my', 'my-sl', 'P'),
(24, '2026-02-22', 1, 45.5, 3, 'my', 'my-pg', 'S'),
(25, '2026-03-06', 2, 25.5, 5, 'my', 'my-pg', 'S'),
(26, '2026-04-07', 3, 136.5, 3, 'gb', NULL, 'S'),
(27, '2026-04-13', 8, 2480.0, 4, 'sa', 'sa-mk', 'S'),
(28, '2026-05-15', 9, 2790.0, 4, 'my', 'my-sl', 'S'),
(29, '2026-05-27', 9, 2790.0, 4, 'my', 'my-sl', 'P'),
(30, '2026-06-12', 7, 4480.0, 6, 'sa', 'sa-md', 'S'),
(31, '2026-07-03', 3, 2550.0, 2, 'sa', 'sa-md', 'S'),
(32, '2026-07-01', 3, 930.0, 4, 'my', 'my-sl', 'S'),
(33, '2026-08-01', 7, 5950.0, 2, 'ae', NULL, 'S'),
(34, '2026-08-20', 6, 76.5, 5, 'sa', 'sa-sh', 'C'),
(35, '2026-09-20', 1, 640.0, 6, 'my', 'my-pg', 'C'),
(36, '2026-10-13', 7, 2170.0, 4, 'my', 'my-jh', 'S'),
(37, '2026-10-16', 7, 4480.0, 6, 'sa', 'sa-ri', 'S'),
(38, '2026-11-03', 8, 6800.0, 2, 'sa', 'sa-sh', 'S'),
(39, '2026-11-11', 1, 12.75, 5, 'sa', 'sa-mk', 'S'),
(40, '2026-12-08', 9, 7650.0, 2, 'sa', 'sa-mk', 'P');
