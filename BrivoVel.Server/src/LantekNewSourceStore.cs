/*
 * Reads Lantek source data from SQL Server through SqlRowReader and returns it as lists of
 * column-to-value dictionaries. Folders builds a browse tree by merging folder nodes and job nodes
 * into one result set. Job loads three row sets for a single job reference inside one serializable
 * transaction: part rows, sheet rows and grouped sheet totals. It then sorts the parts and sheets
 * into a repeatable order and gives every row of each set a 1-based "id" before wrapping the three
 * lists in a LantekNewSnapshot.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Text.Json;

namespace BrivoVel.Server;

internal static class LantekNewSourceStore
{
    /// <summary>
    /// Runs outside any transaction. Folder rows (BwsrType 1) come back with Turu 0 and an empty
    /// JobRef, and job rows come back with Turu 1. Job node ids are offset so they share the folder
    /// id column, e.g. RecID 42 becomes NodeID 9900042. Jobs with MState 81 or no positive BwsrID
    /// are excluded.
    /// </summary>
    internal static Task<List<Dictionary<string, object?>>> Folders(SqlConnection c,int timeout,CancellationToken ct)=>SqlRowReader.Read(c,null,
        "SELECT NodeName, NodeID,ParentID,JobRef='',Turu=0 FROM DIS_MMNN_BWSR_00000100 where BwsrType = 1 Union All " +
        "SELECT NodeName=JobName, NodeId=9900000+ T1.RecID ,ParentID=BwsrID,JobRef,Turu=1 FROM DIS_MMNN_MMOO_00000200 AS T1 " +
        "INNER JOIN DIS_MMNN_BWSR_00000200 AS T2 ON T1.RecID = T2.RecordID AND T2.TblRef='DIS_MMNN_MMOO_00000200' " +
        "  WHERE (MState <> 81) AND (BwsrID >0)",timeout,ct);

    internal static async Task<LantekNewSnapshot> Job(SqlConnection c, string job,int timeout,CancellationToken ct)
    {
        // Bad input is rejected before any transaction is opened, so nothing needs to be rolled
        // back.
        if(string.IsNullOrWhiteSpace(job)||job.Length>100) throw new ArgumentException("Lantek iş referansı geçersiz.");
        // One parameter array is shared by all three queries, so each query filters on the same
        // single job reference.
        var parameter=new[]{("@job",(object?)job)};
        // Serializable isolation keeps the three reads consistent with each other. Because the
        // connection now has a local transaction, every read below must be given it.
        var transaction=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // If anything throws before the commit, disposing the uncommitted transaction in the
        // finally block rolls it back.
        try
        {
            // Every weight and time is multiplied by sheet quantity times part quantity, with 1
            // used when either is null. That product is also returned as ADET. Net weight is area
            // × thickness × density. BRUT divides it by SProfit/100, for example 2.0 / 0.8 = 2.5
            // at SProfit 80. NULLIF gives NULL instead of a divide error when SProfit is 0. SURE
            // formats the total seconds as hh:mm:ss, e.g. 3725 becomes 01:02:05.
            var parts=await SqlRowReader.Read(c,transaction,
            "SELECT T2.DIS_UData1_Prt,T2.DIS_UData2_Prt" +
            "\t,T2.DIS_UData3_Prt" +
            "\t,T2.DIS_UData4_Prt" +
            "\t,T2.DIS_UData5_Prt" +
            "\t,T2.DIS_UData6_Prt" +
            "\t,T2.DIS_UData7_Prt" +
            "\t,T2.DIS_UData8_Prt, T2.DIS_RectWeight* (ISNULL(SAC.Quantity,1)*ISNULL(PARCA.Quantity,1)) DISNETAGIRLIK,T1.DIS_JobRef, CONVERT(char(8), DATEADD(ss,(T4.OTime*((ISNULL(SAC.Quantity,1)*ISNULL(PARCA.Quantity,1)))), '00:00:00'), 108)" +
            "  as SURE, T4.OTime*((ISNULL(SAC.Quantity,1)*ISNULL(PARCA.Quantity,1))) TOPLAMSURE, SAC.NstRef, SAC.SProfit KULORANI,((CAST(ISNULL(T2.DIS_Area,0) AS numeric(28,9)) * CAST(ISNULL(T1.DIS_Thickness,0) AS numeric(28,9)) * CAST(ISNULL(MAT.Density,0) AS numeric(28,9))) / (NULLIF(ISNULL(SAC.SProfit,0),0)/100.0)) AS BRUT, (CAST(ISNULL(T2.DIS_Area,0) AS numeric(28,9)) * CAST(ISNULL(T1.DIS_Thickness,0) AS numeric(28,9)) * CAST(ISNULL(MAT.Density,0) AS numeric(28,9))) * (ISNULL(SAC.Quantity,1)*ISNULL(PARCA.Quantity,1)) AS TOPLAMNET,((CAST(ISNULL(T2.DIS_Area,0) AS numeric(28,9)) * CAST(ISNULL(T1.DIS_Thickness,0) AS numeric(28,9)) * CAST(ISNULL(MAT.Density,0) AS numeric(28,9))) / (NULLIF(ISNULL(SAC.SProfit,0),0)/100.0)) * (ISNULL(SAC.Quantity,1)*ISNULL(PARCA.Quantity,1)) AS TOPLAMBRUT" +
            ",  T1.MnORef,T1.PrdRef,'' as PrdRefNo, (case when PARCA.PrdRefDst like '%_BSM_%'  THEN 'LK + B' ELSE 'LK' END) as Operasyon, T1.RQ,T2.Weight AS ParcaWeightEski,(CAST(ISNULL(T2.DIS_Area,0) AS numeric(28,9)) * CAST(ISNULL(T1.DIS_Thickness,0) AS numeric(28,9)) * CAST(ISNULL(MAT.Density,0) AS numeric(28,9))) AS Weight,  ISNULL(MAT.Density,0) AS OzgulAgirlik" +
            ",  T1.DIS_JobRef,T1.DIS_NQ, T1.WrkRef, T1.OprRef, T1.DIS_MatRef, T1.DIS_Thickness, T1.IOrder, T1.Quantity" +
            ",   PARCA.RecID, T2.DIS_CreationM, T1.MState as MState1, T3.MState as MState3" +
            ",  T2.DIS_Length, T2.DIS_Width, T2.DIS_CutPerim, T4.OTime, T2.DIS_RectArea" +
            ", T2.DIS_ExtArea, T2.Image, T2.DIS_Area" +
            ",T2.DIS_ExtWeight" +
            ", T2.DIS_RectWeight " +
            ",(ISNULL(SAC.Quantity,1)*ISNULL(PARCA.Quantity,1)) AS ADET" +
            " FROM MMNN_MMOO_00000300 AS T1 " +
            " LEFT JOIN DIS_NEST_NEST_00000500 PARCA ON PARCA.MnORef=T1.MnORef" +
            " LEFT JOIN DIS_NEST_NEST_00000100 SAC ON SAC.NstRef=PARCA.NstRef" +
            " LEFT JOIN MMNN_MMOO_00000100 AS T3 ON ((T3.MnORef = T1.MnORef))" +
            " LEFT JOIN DIS_MMTT_MMTT_00000100 MAT ON MAT.MatRef = T1.DIS_MatRef" +
            " left join MMNN_PPOO_00000200 as T4 on ((T1.PrdRefDst = T4.PrdRef))" +
            " , PPRR_PPRR_00000100 AS T2 " +
                " WHERE (T1.PrdRefDst = T2.PrdRef) AND (T1.DIS_JobRef IN (@job)) AND (T1.DIS_Is2DSOp = 1) " +
                " AND (T1.IsOutsourcing = 0) AND (T1.MState <> 0) AND (T1.MState <> 1) AND (T3.MState <> 0) AND (T3.MState <> 1) " +
                " Order By SAC.NstRef",timeout,ct,parameter);
            // TOPKULSAC is total sheet weight × SProfit/100, and HURDA is the remainder. For
            // example, SWeight 100, Quantity 2 and SProfit 75 give 150 and 50. SAAT splits
            // ETime×Quantity into h:mm:ss:mmm, so 3725.5 becomes 1:02:05:500, while TSure gives
            // the same total in hours. ISKARTA is total weight × the share of the sheet lying
            // outside SXMax×SYMax.
            var sheets=await SqlRowReader.Read(c,transaction,
            "SELECT T1.RecID,   T1.JobRef, T1.NstRef, T1.Quantity,  T1.WrkRef AS 'Makine',  T1.OprRef,   " +
            "CASE WHEN ( select COUNT(PrdRefDst) from DIS_NEST_NEST_00000500 where NstRef =T1.NstRef AND PrdRefDst like '%_BSM_%'  )>0 THEN 'LK + B' ELSE 'LK' END   as Operasyon, " +
            " T1.MatRef AS 'Kalite', T1.SThickness AS 'Kalınlık', T1.SProfit, T1.SProfitS,  T1.SXMax, T1.SYMax, T1.CNC, T1.NOrder,  T1.ShtRef, T1.SLength AS 'Uzunluk',  " +
            "T1.SWidth AS 'Genişlik', T1.SWeight * T1.Quantity AS SWeight,  T1.SUWeight, T1.ETime,  (T1.Quantity * T1.SWeight) * (T1.SProfit / 100) AS TOPKULSAC,(T1.SWeight * T1.Quantity) - (T1.Quantity * T1.SWeight) * (T1.SProfit / 100) AS HURDA,   " +
            " CONCAT( FLOOR((T1.ETime * T1.Quantity) / 3600), ':', RIGHT('0' + CAST(FLOOR(((T1.ETime * T1.Quantity) - FLOOR((T1.ETime * T1.Quantity) / 3600) * 3600) / 60) AS VARCHAR), 2), ':', " +
            " RIGHT('0' + CAST(FLOOR((T1.ETime * T1.Quantity) - FLOOR((T1.ETime * T1.Quantity) / 60) * 60) AS VARCHAR), 2), ':',  RIGHT('000' + CAST(CAST(((T1.ETime * T1.Quantity) - FLOOR(T1.ETime * T1.Quantity)) " +
            "* 1000 AS INT) AS VARCHAR), 3) ) AS SAAT,((T1.ETime / 60.0) / 60.0) * T1.Quantity AS TSure," +
            " CAST(CAST((T1.SWeight * T1.Quantity) AS numeric(28, 9)) * CAST(1 - ((CAST(T1.SXMax AS numeric(28, 0)) *" +
            " CAST(T1.SYMax AS numeric(28, 0))) / (T1.SLength * T1.SWidth)) AS numeric(28, 4)) AS numeric(28, 4)) AS ISKARTA," +
            " T1.MState, T1.SMSQuant,T2.FFName FROM DIS_NEST_NEST_00000100 AS T1 LEFT OUTER JOIN SYST_OWND_00000100 AS T2 " +
            " ON T1.RecID = T2.RecordID " +
            " AND T2.TblRef = 'DIS_NEST_NEST_00000100' " +
            " AND T2.DocDsc = 'CNC' WHERE (T1.JobRef IN (@job)) " +
            " AND (T1.NCategory = 1) " +
            " ORDER BY T1.NstRef;",timeout,ct,parameter);

            // These rows are grouped by material, thickness, size and machine, with Quantity
            // summed into ADET. They are not re-sorted below, so their ids follow the order in
            // which the server returns them.
            var totals=await SqlRowReader.Read(c,transaction,"Select T1.MatRef, sum(T1.Quantity) as ADET,T1.SThickness,T1.SLength,T1.SWidth,T1.WrkRef  as Makine" +
                "        FROM DIS_NEST_NEST_00000100 AS T1 LEFT OUTER JOIN SYST_OWND_00000100 AS T2" +
                " ON T1.RecID=T2.RecordID" +
                "          AND T2.TblRef='DIS_NEST_NEST_00000100' AND T2.DocDsc='CNC' " +
                "          WHERE (T1.JobRef IN (@job)) AND (T1.NCategory = 1) " +
                " group by " +
                " T1.MatRef, T1.SThickness,T1.SLength,T1.SWidth,T1.WrkRef",timeout,ct,parameter);
            // Rows with the same NstRef are tie-broken by their full JSON text. This makes the
            // order repeatable whatever order the server returns. The sort runs before "id" is
            // added, so the id never affects it.
            parts=parts.OrderBy(r => S(r,"NstRef"), StringComparer.Ordinal).ThenBy(r => JsonSerializer.Serialize(r), StringComparer.Ordinal).ToList();
            sheets=sheets.OrderBy(r => S(r,"NstRef"), StringComparer.Ordinal).ThenBy(r => JsonSerializer.Serialize(r), StringComparer.Ordinal).ToList();
            // Each 1-based id is written straight into the row dictionary, so it appears alongside
            // the query columns.
            for(int i=0;i<parts.Count;i++)parts[i]["id"]=i+1;
            for(int i=0;i<sheets.Count;i++)sheets[i]["id"]=i+1;
            for(int i=0;i<totals.Count;i++)totals[i]["id"]=i+1;
            // The commit happens only after all three reads and the numbering have succeeded.
            await transaction.CommitAsync(ct);return new(parts,sheets,totals);
        }finally{transaction.Dispose();}
    }

    /// <summary>
    /// Supplies the NstRef sort key as text, read through LantekNewService.Text.
    /// </summary>
    private static string S(IReadOnlyDictionary<string,object?>row,string field)=>LantekNewService.Text(row,field);
}
