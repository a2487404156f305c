IF OBJECT_ID(N'dbo.WebPreferences',N'U') IS NULL
CREATE TABLE dbo.WebPreferences(KullaniciId int NOT NULL,SirketId int NOT NULL,PreferencesJson nvarchar(max) NOT NULL,Revision bigint NOT NULL,Kaynak nvarchar(20) NOT NULL,DuzeltenKullaniciAdiSoyadi nvarchar(250) NULL,GuncellenmeZamaniUtc datetime2 NOT NULL,CONSTRAINT PK_WebPreferences PRIMARY KEY(KullaniciId,SirketId));
IF OBJECT_ID(N'dbo.WebPreferencesAudit',N'U') IS NULL
CREATE TABLE dbo.WebPreferencesAudit(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,KullaniciId int NOT NULL,SirketId int NOT NULL,Revision bigint NOT NULL,Kaynak nvarchar(20) NOT NULL,KullaniciAdiSoyadi nvarchar(250) NULL,TarihUtc datetime2 NOT NULL);
