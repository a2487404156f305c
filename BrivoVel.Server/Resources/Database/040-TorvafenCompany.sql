IF OBJECT_ID(N'dbo.EntegrasyonTorvafenParametre',N'U') IS NULL
CREATE TABLE dbo.EntegrasyonTorvafenParametre(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,SirketKodu nvarchar(50) NULL,ServisAdresi nvarchar(500) NULL,ApiKey nvarchar(500) NULL,ProjeKodu nvarchar(50) NULL,MuhasebeKoduOnEki nvarchar(50) NULL,OndegerAmbarKodu nvarchar(50) NULL);
IF OBJECT_ID(N'dbo.EntegrasyonTorvafenParametre',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.EntegrasyonTorvafenParametre',N'SirketKodu') IS NULL
ALTER TABLE dbo.EntegrasyonTorvafenParametre ADD SirketKodu nvarchar(50) NULL;
