IF OBJECT_ID(N'dbo.WebCrmPaymentScope',N'U') IS NULL
CREATE TABLE dbo.WebCrmPaymentScope(LinkId int NOT NULL PRIMARY KEY,CompanyCode nvarchar(50) NOT NULL,UserId int NULL,OperationId uniqueidentifier NULL,RequestHash nvarchar(128) NULL,State int NOT NULL);
