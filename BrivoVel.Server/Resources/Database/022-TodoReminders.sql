IF OBJECT_ID(N'dbo.TodoList',N'U') IS NULL
CREATE TABLE dbo.TodoList(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,Konu nvarchar(250) NULL,Detay nvarchar(max) NULL,KullaniciId int NULL,DepartmanId int NULL,AnimsaticiZamani datetime NULL,Tarih datetime NULL,EklemeZamani datetime NULL,EkleyenKullanici nvarchar(250) NULL,Tamamlandi bit NULL,Kapandi bit NULL,TamamlanmaZamani datetime NULL,DuzeltenKullanici nvarchar(250) NULL,DuzeltmeZamani datetime NULL);
IF OBJECT_ID(N'dbo.TodolistAksiyonlari',N'U') IS NULL
CREATE TABLE dbo.TodolistAksiyonlari(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,TodolistId int NOT NULL,Kullanici nvarchar(250) NULL,Tarih datetime NULL,Aksiyon nvarchar(max) NULL);
IF OBJECT_ID(N'dbo.Animsaticilar',N'U') IS NULL
CREATE TABLE dbo.Animsaticilar(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,Modul nvarchar(50) NOT NULL,ReferansId int NOT NULL,KullaniciId int NULL,DepartmanId int NULL,Konu nvarchar(250) NULL,Detay nvarchar(max) NULL,AnimsatmaZamani datetime NULL,Kapatildi bit NULL,Tamamlandi bit NULL,OlusturmaZamani datetime NULL,GuncellemeZamani datetime NULL,SirketKodu nvarchar(50) NULL);
