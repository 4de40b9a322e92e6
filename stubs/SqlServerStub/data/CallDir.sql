CREATE TABLE AA_Release(Release, Date_Updated);
INSERT INTO AA_Release VALUES ('5.1', '2025-03-01'), ('5.2', '2026-06-15');
