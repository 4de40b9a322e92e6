CREATE TABLE AA_Release(Release, Date_Updated);
INSERT INTO AA_Release VALUES ('3.0', '2024-11-20');
