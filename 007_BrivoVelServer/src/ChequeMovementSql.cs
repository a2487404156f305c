namespace BrivoVel.Server;internal static class ChequeMovementSql{internal static string Predicate(bool note)=>note?"(Senet=1 OR (Tur=16 AND ISNULL(Cek,0)=0))":"Cek=1";}
