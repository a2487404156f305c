IF OBJECT_ID(N'dbo.PelbetraParametre',N'U') IS NULL
CREATE TABLE dbo.PelbetraParametre(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,SirketKodu nvarchar(50) NULL,XmlKlasor nvarchar(500) NULL,ProjeKodu nvarchar(50) NULL,MuhasebeKoduOnEki nvarchar(50) NULL,DepoKodu nvarchar(50) NULL,PosKodu nvarchar(50) NULL,PlasiyerKodu nvarchar(50) NULL,KasaKodu nvarchar(50) NULL,CariOtomatikAc bit NULL,PosPlasiyerdenAl bit NULL,KasaPlasiyerdenAl bit NULL);
IF OBJECT_ID(N'dbo.PelbetraParametre',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.PelbetraParametre',N'SirketKodu') IS NULL
ALTER TABLE dbo.PelbetraParametre ADD SirketKodu nvarchar(50) NULL;
