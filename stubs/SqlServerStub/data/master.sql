CREATE TABLE sysdatabases(dbid, name);
CREATE TABLE sysaltfiles(dbid, fileid, name);
INSERT INTO sysdatabases VALUES (1, 'master'), (5, 'Phones'), (6, 'CallDir'), (7, 'HR'), (8, 'Archive');
INSERT INTO sysaltfiles VALUES (1, 1, 'master'), (5, 1, 'TalkWare_Data'), (6, 1, 'ADV2_Data'), (7, 1, 'HR_Data'), (8, 1, 'Archive_Data'), (8, 2, 'ADV2_Log');
