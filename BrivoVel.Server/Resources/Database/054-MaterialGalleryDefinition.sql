IF OBJECT_ID(N'dbo.MalzemeGaleriTanimi',N'U') IS NULL
CREATE TABLE dbo.MalzemeGaleriTanimi(ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,SirketKodu nvarchar(50) NOT NULL,ResimMalzemeId int NOT NULL DEFAULT 0,ResimGoster bit NOT NULL DEFAULT 0,VideoId int NOT NULL DEFAULT 0,VideoGoster bit NOT NULL DEFAULT 0);
IF OBJECT_ID(N'dbo.MalzemeGaleriVideolari',N'U') IS NULL
CREATE TABLE dbo.MalzemeGaleriVideolari(ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,SirketKodu nvarchar(50) NOT NULL,Link nvarchar(2000) NULL);
