IF OBJECT_ID(N'dbo.IsletmeCalismaTakvimi',N'U') IS NULL
CREATE TABLE dbo.IsletmeCalismaTakvimi(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,SirketKodu nvarchar(50) NOT NULL,Kod nvarchar(50) NOT NULL,Ad nvarchar(200) NOT NULL,GecerlilikBaslangici date NOT NULL,GecerlilikBitisi date NULL,Aktif bit NOT NULL,EkleyenKullaniciId int NULL,EkleyenKullaniciAdi nvarchar(250) NULL,EklemeZamani datetime NULL,DuzeltenKullaniciId int NULL,DuzeltenKullaniciAdi nvarchar(250) NULL,DuzeltmeZamani datetime NULL);
IF OBJECT_ID(N'dbo.IsletmeCalismaTakvimiSaat',N'U') IS NULL
CREATE TABLE dbo.IsletmeCalismaTakvimiSaat(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,TakvimId int NOT NULL,Gun int NOT NULL,Sira int NOT NULL,Baslangic time NOT NULL,Bitis time NOT NULL,ErtesiGun bit NOT NULL);
IF OBJECT_ID(N'dbo.IsletmeCalismaTakvimiIstisna',N'U') IS NULL
CREATE TABLE dbo.IsletmeCalismaTakvimiIstisna(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,TakvimId int NOT NULL,Tarih date NOT NULL,Kapali bit NOT NULL,Aciklama nvarchar(250) NULL);
IF OBJECT_ID(N'dbo.IsletmeCalismaTakvimiIstisnaSaat',N'U') IS NULL
CREATE TABLE dbo.IsletmeCalismaTakvimiIstisnaSaat(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,IstisnaId int NOT NULL,Sira int NOT NULL,Baslangic time NOT NULL,Bitis time NOT NULL,ErtesiGun bit NOT NULL);
