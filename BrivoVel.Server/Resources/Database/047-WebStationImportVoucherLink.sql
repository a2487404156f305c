IF OBJECT_ID(N'dbo.WebStationImportVoucherLink',N'U') IS NULL
CREATE TABLE dbo.WebStationImportVoucherLink(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,ShiftId int NOT NULL,MaterialVoucherId int NULL,CompanyCode nvarchar(50) NOT NULL,Version uniqueidentifier NOT NULL,CreatedAt datetime2 NOT NULL,CreatedBy int NOT NULL);
