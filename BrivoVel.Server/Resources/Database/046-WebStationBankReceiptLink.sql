IF OBJECT_ID(N'dbo.WebStationBankReceiptLink',N'U') IS NULL
CREATE TABLE dbo.WebStationBankReceiptLink(CollectionId int NOT NULL,BankReceiptId int NOT NULL,CompanyCode nvarchar(50) NOT NULL,Version uniqueidentifier NOT NULL,CreatedAt datetime2 NOT NULL,CreatedBy int NOT NULL,CONSTRAINT PK_WebStationBankReceiptLink PRIMARY KEY(CollectionId,BankReceiptId));
