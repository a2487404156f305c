IF OBJECT_ID(N'dbo.ReportsPivotLayout',N'U') IS NULL
CREATE TABLE dbo.ReportsPivotLayout(ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,Modul int NULL,Tur int NULL,Adi nvarchar(250) NULL,Desing varbinary(max) NULL,KayitTarihi datetime NULL,DuzenlemeTarihi datetime NULL,Ondeger bit NULL);
IF COL_LENGTH(N'dbo.ReportsPivotLayout',N'Ondeger') IS NULL
ALTER TABLE dbo.ReportsPivotLayout ADD Ondeger bit NULL;
