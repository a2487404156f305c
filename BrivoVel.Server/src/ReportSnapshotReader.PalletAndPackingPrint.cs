/*
 * Builds the data snapshot a report prints for one record: a pallet voucher, a warehouse package,
 * or one line of a package. Read opens a company connection and builds a BankContext from the
 * session. Module 27 takes the pallet voucher path. Any other module resolves a package, rejects
 * it if any detail row fails the material-list check, and reads the company name and title over a
 * second, system connection. Each result names a data set, a main table and a report layout, and
 * carries typed column lists with row dictionaries.
 */
using System;using System.Collections.Generic;using System.Data;using System.IO;using System.Linq;using System.Threading;using System.Threading.Tasks;using Microsoft.Data.SqlClient;using BrivoVel.Application;using Model=BrivoVel.Application;namespace BrivoVel.Server;
internal sealed partial class ReportSnapshotReader
    {
        /// <summary>
        /// Returns one of three snapshot shapes: the pallet voucher for Module 27, a single package
        /// line for Type 102, or the whole package with its header for anything else.
        /// </summary>
        internal async Task<ReportDataSnapshot> Read(
            ReportPrintFilter input, CustomerAccess access, CancellationToken ct = default)
        {
            // Zero and negative ids are rejected with a 400 before any connection is opened.
            if (input.DocumentId <= 0)
                throw new CardRuleException("Yazdırılacak kaydı seçin.", 400, null);
            using var c = _session.SirketBaglantisiOlustur();
            await c.OpenAsync(ct);
            var context = new BankContext(
                _session.SirketNo, _session.AktifSirket.Id, _session.AktifKullanici.Id, _session.AktifKullanici.DisplayName, access);
            if (input.Module == 27)
            {
                var (master, rows, _) = await new PalletVoucherStore(c, context,
                    _options.CommandTimeoutSeconds).Read(input.DocumentId, null, ct);
                var first = master;
                return new ReportDataSnapshot(
                    "DataSetPalet", "DataTablePaletHareket", "XtraReportPaletFisi",
                    [new ReportDataTable("DataTablePaletFis",
                        [new("Tarih", "dateTime"), new("No", "string"), new("TeslimAlanImage", "base64Binary"),
                            new("TeslimEdenImage", "base64Binary"), new("CariKodu", "string"), new("CariAdi", "string"),
                            new("Tutar", "decimal"), new("Aciklama", "string"), new("FisTuru", "string")],
                        [new Dictionary<string, object?>
                        {
                            // The indexer is used for Tarih, No, TeslimAlanImage, Tutar and
                            // Aciklama, so a master row missing one of these keys throws. The
                            // other fields fall back to null through GetValueOrDefault.
                            ["Tarih"]=first["Tarih"],["No"]=first["No"],["TeslimAlanImage"]=first["TeslimAlanImage"],
                            ["TeslimEdenImage"]=first.GetValueOrDefault("TeslimEdenImage"),
                            ["CariKodu"]=first.GetValueOrDefault("CariKodu"),
                            ["CariAdi"]=first.GetValueOrDefault("CariAdi"),["Tutar"]=first["Tutar"],
                            ["Aciklama"]=first["Aciklama"],
                            ["FisTuru"]=PalletReports.TypeName(Convert.ToInt32(first["Turu"]))
                        }]),
                    new("DataTablePaletHareket",
                        [new("PaletKodu","string"),new("PaletAdi","string"),new("Miktar","decimal"),
                            new("BrmFiyat","decimal"),new("Tutar","decimal")],
                        rows.Select(r=>new Dictionary<string,object?>
                        {
                            ["PaletKodu"]=r["Kodu"],["PaletAdi"]=r["Adi"],["Miktar"]=r["Miktar"],
                            ["BrmFiyat"]=r["BrmFiyati"],["Tutar"]=r["Brut"]
                        }).ToArray())]);
            }
            var materialStore = new SqlMaterialPackageStore(_options, context.Company);
            int id = input.DocumentId; Dictionary<string,object?>? detailRow = null;
            // For Type 102, DocumentId is a PaketlemeDetaylari line id rather than a package id.
            // The row is filtered by company code, so a line from another company looks the same
            // as a missing one and is refused.
            if (input.Type==102) {
                detailRow=(await SqlRowReader.Read(c,null,
                    "SELECT * FROM dbo.PaketlemeDetaylari WHERE Id=@id AND SirketKodu=@company",
                    _options.CommandTimeoutSeconds,ct,("@id",input.DocumentId),("@company",_session.SirketNo))).SingleOrDefault()??throw new ErpAccessDeniedException();
                // A null PaketId becomes 0, which sends the next step down its fallback branch.
                id=Convert.ToInt32(detailRow["PaketId"]??0);
            }
            // With no package id, the snapshot uses an empty header, and the fetched line becomes
            // the only detail row.
            var p = id>0
                ? await materialStore.Read(c,null,access,id,ct)
                : (new Dictionary<string,object?>(),[detailRow],"");
            // Materials are keyed by their integer id. A duplicate id would make ToDictionary
            // throw.
            var materials = (await materialStore.Materials(c,null,access,ct))
                .ToDictionary(r=>Convert.ToInt32(r["id"]));
            // One unlisted detail row denies the whole print. Company name fields live in the
            // system database, hence the second connection.
            if (p.Item2.Any(new SnapshotScope { materials = materials }.IsUnlisted)) throw new ErpAccessDeniedException();            using var sc=_session.SistemBaglantisiOlustur();
            await sc.OpenAsync(ct);
            // Single requires exactly one company row for the active company id.
            var co = (await SqlRowReader.Read(sc,null,"SELECT Adi,TicariUnvani FROM dbo.Sirketler WHERE ID=@id",
                _options.CommandTimeoutSeconds,ct,("@id",_session.AktifSirket.Id))).Single();
            var headerColumns = new ReportDataColumn[] {
                new("Id","int"),new("SirketKodu","string"),new("Tarih","dateTime"),new("PaketKodu","string"),
                new("Aciklama","string"),new("Olusturan","string"),new("OlusturmaTarihi","dateTime"),
                new("SirketAdi","string"),new("SirketUnvani","string") };
            // Any header column that the package row lacks is set to null. The two company fields
            // are then overwritten from the system query.
            var header = headerColumns.ToDictionary(f=>f.Name, f=>p.Item1.GetValueOrDefault(f.Name));
            header["SirketAdi"]=co["Adi"]; header["SirketUnvani"]=co["TicariUnvani"];
            var detailColumns = new List<ReportDataColumn> {
                new("Id","int"), new("PaketId","int"), new("MalzemeId","int"), new("MalzemeKodu","string"),
                new("MalzemeAdi","string"), new("Miktar","decimal"), new("Birim","string"), new("BirimSira","int"),
                new("SatirAciklamasi","string"), new("LotNo","string") };
            foreach (var column in "OlcuL,OlcuW,OlcuTh,OlcuOuthDim,OlcuIInnDim,OlcuRoll,OlcuPiech,OlcuCuttToler,OlcuScrapRate".Split(','))
                detailColumns.Add(new ReportDataColumn(column,"decimal"));
            // Rows sort by BirimSira, with null treated as 0, then by Id. For example, rows (Id 5,
            // BirimSira 2), (Id 3, no BirimSira) and (Id 4, BirimSira 2) come out in the order 3,
            // 4, 5. ToArray runs WithMaterial here, before the Type 102 columns are appended, so
            // the projection sees only the base and measurement columns.
            var details = p.Item2
                .OrderBy(r=>Convert.ToInt32(r.GetValueOrDefault("BirimSira")??0)).ThenBy(r=>Convert.ToInt32(r["Id"]))
                .Select(new SnapshotScope { materials = materials, detailColumns = detailColumns }.WithMaterial).ToArray();
            if (input.Type == 102) {
                // The line is located among the projected rows, and the extra fields are written
                // into that same dictionary.
                var source=details.Single(r=>Convert.ToInt32(r["Id"])==input.DocumentId);
                detailColumns.AddRange([new("SirketKodu","string"),new("PaketKodu","string"),new("PaketTarih","dateTime"),
                    new("PaketAciklama","string"),new("EklemeZamani","dateTime"),new("SirketAdi","string"),new("SirketUnvani","string")]);
                source["SirketKodu"]=context.Company; source["PaketKodu"]=p.Item1.GetValueOrDefault("PaketKodu");
                source["PaketTarih"]=p.Item1.GetValueOrDefault("Tarih"); source["PaketAciklama"]=p.Item1.GetValueOrDefault("Aciklama");
                // EklemeZamani is read from the unprojected source row, not from the projected
                // one.
                source["EklemeZamani"]=p.Item2.Single(r=>Convert.ToInt32(r["Id"])==input.DocumentId).GetValueOrDefault("EklemeZamani");
                source["SirketAdi"]=co["Adi"]; source["SirketUnvani"]=co["TicariUnvani"];
                return new ReportDataSnapshot("WarehousePackageLine","PaketlemeDetaylari","XtraReportBosSerbestRapor",
                    [new("PaketlemeDetaylari",detailColumns,[source])]);
            }
            // The whole-package print returns two tables: the one-row PaketlemeListesi header and
            // every sorted detail row.
            return new ReportDataSnapshot("WarehousePackages","PaketlemeDetaylari","XtraReportBosSerbestRapor",
                [new("PaketlemeListesi",headerColumns,[header]),
                    new("PaketlemeDetaylari",detailColumns,details)]);
        }
    }
