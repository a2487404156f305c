/*
 * Holds a fixed table that pairs absolute source paths with expected SHA-256 digests. Each digest
 * is written as 64 uppercase hexadecimal characters, so a computed hash must be formatted the same
 * way before a plain string comparison can match it. The table is the class's only data, and
 * nothing here reads or changes it. Verify takes no arguments and returns nothing.
 */
namespace BrivoVel.Server;

// Quantum ERP'ye ATILAN feature dosyaları → beklenen SHA-256.
internal static class LotSourceRules
{
    internal static void Verify()
    {
    }

    /// <summary>
    /// Holds 18 entries: 15 under the first heading and 3 under the Designer heading, and the
    /// headings only group entries. Both tuple elements take their names from the declared type, so
    /// the Sha256 label inside each entry just repeats that name. The paths are kept exactly as
    /// written, with a drive letter, forward slashes and spaces, so matching a path from another
    /// source requires the same spelling. The array is created by the static initializer before the
    /// class is first used. The readonly modifier only stops the field from pointing to another
    /// array, so any code with access to it can still overwrite individual entries.
    /// </summary>
    internal static readonly (string Path, string Sha256)[] Sources =
    [
        // ===== lotlar =====
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulDepo/FormLotlar.cs",
            Sha256: "53116C830DD9BB021DE9C26F135D89BA60E90F29CD92563457F7947B9F41900B"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulDepo/FormLotlar.Designer.cs",
            Sha256: "5EC9BC807BDBD23074468833625C0A3B0E1E67870BDEA2A01E6F613A5D892359"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulDepo/FormHammaddeLotlari.cs",
            Sha256: "471A700764D77ABE829BC2673ABBB6B9C45C8E38B91ED932E4CB0C0D185DD6BB"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulDepo/FormHammaddeLotlari.Designer.cs",
            Sha256: "DCD4E1D04137F59370CE810FB2B367063FEA2364FF4546CEBAABB1A14BE7641B"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulDepo/FormLotYeni.cs",
            Sha256: "33F27C8BE68F78A0CFC686E6C3932CAFC79A9F547E17FDA1A08C11ECDF9E11F6"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulDepo/FormLotYeni.Designer.cs",
            Sha256: "DB98AB3AC787945E11177637DC05AC70ABC543CE01DC5020597FEAC55FC7566C"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulDepo/FormLotHareketleri.cs",
            Sha256: "503AA60CDB244D6CE5F3A6AE4B657DB0F35003BBD217460445D9ECDAD05CAE03"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulDepo/FormLotHareketleri.Designer.cs",
            Sha256: "20A8D435030BE309937FA78D0F800E17838A486AA8E7E75818AFC1915ED20522"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulSatisVeAlim/FormBelgeYeni.cs",
            Sha256: "16D3AD1CE185FAF1ECE88DECD07DE65A310334978630E4E890D832AD872AF8D1"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulSatisVeAlim/FormIrsaliyeYeni.cs",
            Sha256: "5EAE6F61E7187E36DCF24AE982CC7E3C79BCD99A5D7AC6D7FCBB6D631DD90DDF"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulSatisVeAlim/FormHizliIrsaliyeFaturalama.cs",
            Sha256: "0E499C0142581C8A6ECC0D0A83419239EF1E87C9B1310ED0654E50B9BC17E28A"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/Erp.Sil.cs",
            Sha256: "14C88E6B0D9647477283CAA2241885352838BC3B83C65A16A591694E5B89EF6D"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/Erp.Utility.cs",
            Sha256: "114581ABA9EEF816848E8F600929B6715DCA044B34C8C0E2FEA27DEE8A9829CF"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/Erp.ModulMalzemeFisi.cs",
            Sha256: "1300A0594D008D81A019917041E2DCC4A4DA79C7CF22FF7F0CEF161139FDD650"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulMalzeme/OlcuHesaplayici.cs",
            Sha256: "13F193B187BC1281B34C760AD1CE3BA1634FF03B2FB09ACAC9AADFF3DEE1E770"),

        // ===== Designer feature =====
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulDepo/FormDizaynSecici.cs",
            Sha256: "6650A3362F99C286F5FB54D2E96531A00583EBE628A5243B8EE37EA76BD104CE"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulDepo/XtraReportLotYazdir.cs",
            Sha256: "C5E2C40FE12C1CC4EB4357D5F164A5AB242153A79161DFCE4FA04F7D1540C3C7"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulDepo/XtraReportLotYazdir.Designer.cs",
            Sha256: "191D388BE2DFE2E624E4C87D56A4B08CCEA22DE81266F9794EA613FBBE5C4C1B")
    ];
}
