IF OBJECT_ID(N'dbo.WebServerLicense',N'U') IS NULL
CREATE TABLE dbo.WebServerLicense(LicenseId nvarchar(100) NOT NULL PRIMARY KEY,ServerKey nvarchar(max) NOT NULL,DatabaseBinding nvarchar(200) NOT NULL,Allowed bit NOT NULL,Payload nvarchar(max) NULL,Signature nvarchar(max) NULL,CheckedAt datetime2 NOT NULL,Source nvarchar(20) NOT NULL);
