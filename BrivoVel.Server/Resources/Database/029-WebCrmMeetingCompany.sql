IF OBJECT_ID(N'dbo.WebCrmMeetingCompany',N'U') IS NULL
CREATE TABLE dbo.WebCrmMeetingCompany(MeetingId int NOT NULL PRIMARY KEY,CompanyCode nvarchar(50) NOT NULL,Version uniqueidentifier NOT NULL,ChangedAt datetime2 NOT NULL,ChangedBy int NOT NULL);
