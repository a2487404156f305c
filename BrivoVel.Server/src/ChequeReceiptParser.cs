using System.Text;using System.Text.Json;using BrivoVel.Application;using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;internal sealed record ChequeReceiptLineEdit(ChequeReceiptLine Line,string Action,DateTime Date);
