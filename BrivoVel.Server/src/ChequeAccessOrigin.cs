using Microsoft.AspNetCore.Http;
namespace BrivoVel.Server;internal static class ChequeAccessOrigin{internal static string Program(HttpContext? http,int? type=null){string program=(http?.Request.Query["chequeOrigin"].ToString())switch{null or ""or"receipts"=>"4-2-4",
"cheque-movements"=>"4-2-7","note-movements"=>"4-2-8",_=>throw new ArgumentException("Çek/senet kaynak menüsü geçersiz.")};if(type.HasValue&&program!="4-2-4"&&(type>10)!=(program=="4-2-8"))throw new ErpAccessDeniedException();return program;}internal static bool?NoteOnly(string program)=>program=="4-2-4"?null:program=="4-2-8";}
