IF OBJECT_ID(N'dbo.Sirketler',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Sirketler',N'GoogleHaritaWebAnahtari') IS NULL
ALTER TABLE dbo.Sirketler ADD GoogleHaritaWebAnahtari nvarchar(500) NULL;
