using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
internal static class LantekSourceStore{
/// <summary>
/// Inner joins drop nests without a matching operation or product. SacMiktari takes the quantity
/// from the lowest-RecID sheet row of the nest, or null when none exists.
/// </summary>
internal static async Task<List<Dictionary<string,object?>>> Read(SqlConnection c,DateTime start,DateTime end,int timeout,CancellationToken ct)
{const string s=@"SELECT n.RecID,n.CrtDate CDate,n.LastDate,n.MnORef DIS_Nest_MnORef,n.Quantity DIS_Nest_Quantity,n.CostMat DIS_Nest_CostMat,n.CostMachTime DIS_Nest_CostMachTime,n.NstRef DIS_Nest_NstRef,n.CrtDate DIS_Nest_CrtDate,o.RQ,o.CusRef,o.CusRef DIS_CreationM,o.DIS_MatRef,o.Iorder,o.OrdRef,o.Origin,o.PrdRefDst,o.WrkRef,o.DIS_JobRef,p.DIS_CutPerim,p.DIS_Area,p.DIS_ExtArea,p.DIS_Length,p.DIS_MrkPerim,p.DIS_RectArea,p.DIS_Thickness,p.DIS_Width,p.Image ImageYol,p.PrdName,p.PrdRef,p.Weight,(SELECT TOP(1) s.Quantity FROM dbo.DIS_NEST_NEST_00000100 s WHERE s.NstRef=n.NstRef ORDER BY s.RecID) SacMiktari FROM dbo.DIS_NEST_NEST_00000500 n JOIN dbo.MMNN_MMOO_00000300 o ON o.RecID=n.OprID JOIN dbo.PPRR_PPRR_00000100 p ON p.PrdRef=o.PrdRefDst WHERE n.CrtDate>=@start AND n.CrtDate<@end ORDER BY n.RecID,o.RecID";
// The start bound loses its time of day; the end bound is the midnight after the end date, so the whole end day is included.
return await SqlRowReader.Read(c,null,s,timeout,ct,("@start",start.Date),("@end",end.Date.AddDays(1)));}}
