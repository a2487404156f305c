/*
 * Rewrites one read-only T-SQL SELECT so that every base table it reads becomes a derived table
 * that projects permitted columns and filters rows by company and by the caller's CustomerAccess.
 * A table can be reached directly, through a view, a CTE, a SQL function or a three-part
 * cross-database name. RewriteSql parses the query with ScriptDom, walks the tree with Nodes,
 * collects (offset, length, text) replacements and splices them in with Apply. Row filters come
 * from Condition and ParentScope, which read the dbo catalog views; functions stay as direct calls
 * when Pure or are inlined through Function and ScalarBody. One scope exists per database and
 * shares the connection, transaction and timeout; stack sets from Enter and a depth cap of 32 stop
 * cycles, and anything that cannot be scoped throws instead of passing through.
 */
using System.Collections;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class MobileReportQueryScope{
/// <summary>
/// conditions caches finished WHERE predicates for this scope's lifetime; keys compare
/// case-insensitively, like the SQL names they are built from.
/// </summary>
private readonly SqlConnection conn;private readonly SqlTransaction? tx;private readonly string company;private readonly CustomerAccess access;private readonly int timeout;private readonly Dictionary<string,string> conditions=new(StringComparer.OrdinalIgnoreCase);
/// <summary>
/// database is null for the connection's own database and holds the catalog name in child scopes;
/// databases caches child scopes so each foreign database is resolved once. A non-null hidden turns
/// on sensitive-column and object-name filtering, and false also drops rows flagged GizliBelge.
/// </summary>
private readonly Func<string,CancellationToken,Task<MobileReportDatabase>>? resolveDatabase;private readonly string? database;private readonly Dictionary<string,MobileReportQueryScope> databases=new(StringComparer.OrdinalIgnoreCase);private readonly bool? hidden;
public MobileReportQueryScope(SqlConnection c,SqlTransaction? t,string company,CustomerAccess access,int timeout,Func<string,CancellationToken,Task<MobileReportDatabase>>? resolveDatabase=null,string? database=null,bool? hidden=null){conn=c;tx=t;this.company=company;this.access=access;this.timeout=timeout;this.resolveDatabase=resolveDatabase;this.database=database;this.hidden=hidden;}
/// <summary>
/// Every catalog query runs on the shared connection and transaction with this scope's timeout and
/// named parameters.
/// </summary>
private Task<List<Dictionary<string,object?>>> Metadata(string sql,CancellationToken ct,params (string,object?)[] args)=>SqlRowReader.Read(conn,tx,sql,timeout,ct,args);
/// <summary>
/// Catalog is empty for the home database, so names resolve in the connection's current database;
/// for a child scope on database X, Catalog is "[X]." and Prefix is "[X].dbo.".
/// </summary>
private string Catalog=>database is null?"":Quote(database)+".";private string Prefix=>Catalog+"dbo.";
/// <summary>
/// Returns one row per column of dbo.table in column_id order; definition is filled only for
/// computed columns. An unknown table gives an empty list, which Condition treats as missing.
/// </summary>
private Task<List<Dictionary<string,object?>>> Columns(string table,CancellationToken ct)=>Metadata($"SELECT col.name,col.is_computed computed,cc.definition FROM {Catalog}sys.columns col JOIN {Catalog}sys.objects o ON o.object_id=col.object_id JOIN {Catalog}sys.schemas s ON s.schema_id=o.schema_id LEFT JOIN {Catalog}sys.computed_columns cc ON cc.object_id=col.object_id AND cc.column_id=col.column_id WHERE s.name=N'dbo' AND o.name=@name ORDER BY col.column_id",ct,("@name",table));
/// <summary>
/// Builds the wrapper's select list over alias s. Plain columns pass through as s.[name], while
/// computed columns are recomputed from their definitions so any function they call is scoped too.
/// requested is null when the query uses a star on this table; otherwise computed columns that the
/// query does not name are left out.
/// </summary>
private async Task<string> Projection(string table,CancellationToken ct,HashSet<string> stack,int depth,HashSet<string>? requested){
var columns=new List<string>();
// When hidden is set, columns whose names look sensitive are dropped, whether computed or not.
foreach(var row in await Columns(table,ct)){var name=Convert.ToString(row["name"])!;if(hidden.HasValue&&SensitiveColumn(name))continue;
if(row.GetValueOrDefault("computed") is not true){columns.Add($"s.{Quote(name)}");continue;}
if(requested!=null&&!requested.Contains(name))continue;
var definition=(row.GetValueOrDefault("definition") as string)??throw new CardRuleException("Hesaplanan rapor sütununun tanımı okunamıyor: "+name);
var probe="SELECT "+definition+" AS [__computed]";
var ast=Parse(probe);
// Bare column names in a computed definition refer to the owning table, so ([Qty]*[Price]) becomes
// (s.[Qty]*s.[Price]).
var changes=Nodes(ast).OfType<ColumnReferenceExpression>().Where(n=>n.MultiPartIdentifier?.Identifiers.Count==1).Select(n=>(n.StartOffset,n.FragmentLength,"s."+Quote(n.MultiPartIdentifier.Identifiers[0].Value))).ToList();
probe=Apply(probe,changes);
// Putting table.column on the stack turns a computed column that reaches itself through functions
// into a cycle error.
var rewritten=await RewriteSql(probe,ct,Enter(stack,Prefix+table+"."+name),depth+1);
// The rewritten probe is reparsed and only its select expression is kept, aliased back to the
// column name.
var check=Parse(rewritten);
var select=(QuerySpecification)((SelectStatement)check.Batches[0].Statements[0]).QueryExpression;
columns.Add(Generate(((SelectScalarExpression)select.SelectElements[0]).Expression)+" AS "+Quote(name));}
return string.Join(',',columns);}
/// <summary>
/// Builds the row filter for table under alias, where "1=1" means no filter. The filter joins a
/// company clause, the hidden-document flag and, for restricted access, code, department,
/// customer-type and customer-link checks. parents holds the chain of tables being filtered, so a
/// table that loops back through its own filters throws instead of recursing.
/// </summary>
private async Task<string> Condition(string table,CancellationToken ct,HashSet<string>? parents=null,string alias="s"){
// Conditions are cached per table, alias and parent chain for the life of this scope.
var cacheKey=table+":"+alias+":"+(parents==null?"":string.Join(",",parents.OrderBy(p=>p,StringComparer.OrdinalIgnoreCase)));if(conditions.TryGetValue(cacheKey,out var cached))return cached;
parents??=new(StringComparer.OrdinalIgnoreCase);if(!parents.Add(table))throw new ArgumentException("Rapor tablo kapsamı döngüsü var.");
// A table with no columns in dbo is rejected rather than left unfiltered.
var rows=await Columns(table,ct);if(rows.Count==0)throw new ArgumentException("Rapor tablo kaynağı bulunamadı: "+table);
// The company column is the first of SirketKodu, FIRMANR and FIRMNR that the table has, in that
// order.
var fields=rows.Select(r=>Convert.ToString(r["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);var companyField=new[]{"SirketKodu","FIRMANR","FIRMNR"}.FirstOrDefault(fields.Contains);
// Subquery aliases are numbered by chain length so nesting levels do not shadow each other: a
// top-level call has parents {table} and uses p1, and its nested parent uses p2.
var clauses=new List<string>();var a=Quote(alias);var f="p"+parents.Count;
// Exactly one company rule applies. The collection header uses MobileCollectionCompany's predicate
// plus an EXISTS on its customer. A company column is compared to CompanySql. The listed child
// tables defer to their parent row's filter, and contract detail tables check the contract's
// SirketKodu. The three listed reference tables get no clause. Any other table must be reached
// through trusted foreign keys, and ParentScope throws when none qualify.
var g=Quote(f);if(table.Equals("ST_TABLO_TAHSILATFIS",StringComparison.OrdinalIgnoreCase)){clauses.Add(MobileCollectionCompany.Predicate(a,CompanySql,Prefix));clauses.Add($"EXISTS(SELECT 1 FROM {Prefix}Cariler {g} WHERE {g}.Kodu={a}.CARIKOD AND {await Condition("Cariler",ct,parents,f)})");}else if(companyField!=null)clauses.Add(a+"."+Quote(companyField)+"="+CompanySql);else if(table.Equals("ST_TABLO_TAHSILATDETAY",StringComparison.OrdinalIgnoreCase))clauses.Add($"EXISTS(SELECT 1 FROM {Prefix}ST_TABLO_TAHSILATFIS {g} WHERE {g}.ID={a}.FISID AND {await Condition("ST_TABLO_TAHSILATFIS",ct,parents,f)})");else if(table.Equals("MalzemeBarkodlari",StringComparison.OrdinalIgnoreCase))clauses.Add($"EXISTS(SELECT 1 FROM {Prefix}Malzemeler {g} WHERE {g}.MalzemeId={a}.MalzemeId AND {await Condition("Malzemeler",ct,parents,f)})");else if(table.Equals("FİyatSozlesmeDetaylari",StringComparison.OrdinalIgnoreCase)||table.Equals("FiyatSozlesmeCariBaglanti",StringComparison.OrdinalIgnoreCase))clauses.Add($"EXISTS(SELECT 1 FROM {Prefix}FiyatSozlesmeleri {g} WHERE {g}.Id={a}.FıyatSozlesmeId AND {g}.SirketKodu={CompanySql})");else if(!new[]{"Dovizturleri","ST_TABLO_KULLANICI","ST_TABLO_BANKA"}.Contains(table,StringComparer.OrdinalIgnoreCase))clauses.Add(await ParentScope(table,a,ct,parents));
// Only an explicit false hides flagged documents; a null GizliBelge counts as unflagged.
if(hidden==false&&fields.Contains("GizliBelge"))clauses.Add("ISNULL("+a+".[GizliBelge],0)=0");
// For restricted users, a table with its own company column is also tied to its foreign-key
// parents, but no parent is required.
if(companyField!=null&&!access.Unrestricted)clauses.Add(await ParentScope(table,a,ct,parents,false));
// Restricted users see rows whose YetkiKodu and BolumKodu are null, empty or listed. With Codes
// ["A","B"] this gives ([s].[YetkiKodu] IS NULL OR [s].[YetkiKodu]=N'' OR [s].[YetkiKodu]
// IN(N'A',N'B')); an empty list keeps only the first two tests. Cariler rows of hidden types are
// dropped. In other tables, each customer-link column must be null, 0, or point at a company
// Cariler row passing CustomerScope.
if(!access.Unrestricted){foreach(var(field,values)in new[]{("YetkiKodu",access.Codes),("BolumKodu",access.Departments)}){if(!fields.Contains(field))continue;var list=string.Join(',',values.Select(Literal));clauses.Add($"({a}.{Quote(field)} IS NULL OR {a}.{Quote(field)}=N''"+(list.Length>0?$" OR {a}.{Quote(field)} IN({list})":"")+")");}if(table.Equals("Cariler",StringComparison.OrdinalIgnoreCase)&&access.HiddenTypes.Count>0)clauses.Add($"({a}.Turu IS NULL OR {a}.Turu NOT IN({string.Join(',',access.HiddenTypes)}))");foreach(var field in new[]{"CariId","CariHesapId","VerenCariId","VerilenCariId"}.Where(fields.Contains)){if(table.Equals("Cariler",StringComparison.OrdinalIgnoreCase))continue;var cariAccess=new MobileFieldStore(conn,company,"",timeout,access);clauses.Add($"({a}.{Quote(field)} IS NULL OR {a}.{Quote(field)}=0 OR EXISTS(SELECT 1 FROM {Prefix}Cariler mc WHERE mc.CariId={a}.{Quote(field)} AND mc.SirketKodu={CompanySql} AND {cariAccess.CustomerScope("mc")}))");}}
// Removing the table keeps parents limited to the current chain, so sibling branches can visit it
// again.
parents.Remove(table);return conditions[cacheKey]=clauses.Count==0?"1=1":string.Join(" AND ",clauses);}
/// <summary>
/// ANDs one EXISTS per enabled, trusted foreign key from dbo.table, matching all of the key's
/// column pairs and applying the parent's own Condition. Parents already in the chain or in the
/// three-table list are skipped. With required false, an empty result becomes "1=1" instead of an
/// error.
/// </summary>
private async Task<string> ParentScope(string table,string alias,CancellationToken ct,HashSet<string> parents,bool required=true){
var rows=await Metadata($"SELECT fk.object_id,pc.name childColumn,ro.name parentTable,rc.name parentColumn FROM {Catalog}sys.foreign_keys fk JOIN {Catalog}sys.foreign_key_columns f ON f.constraint_object_id=fk.object_id JOIN {Catalog}sys.tables po ON po.object_id=f.parent_object_id JOIN {Catalog}sys.schemas ps ON ps.schema_id=po.schema_id JOIN {Catalog}sys.columns pc ON pc.object_id=f.parent_object_id AND pc.column_id=f.parent_column_id JOIN {Catalog}sys.tables ro ON ro.object_id=f.referenced_object_id JOIN {Catalog}sys.schemas rs ON rs.schema_id=ro.schema_id JOIN {Catalog}sys.columns rc ON rc.object_id=f.referenced_object_id AND rc.column_id=f.referenced_column_id WHERE po.name=@table AND ps.name=N'dbo' AND rs.name=N'dbo' AND fk.is_disabled=0 AND fk.is_not_trusted=0",ct,("@table",table));
var clauses=new List<string>();
// Grouping by constraint object_id keeps the columns of one composite key inside a single EXISTS.
foreach(var group in rows.GroupBy(r=>r["object_id"])){var parent=Convert.ToString(group.First()["parentTable"])!;if(parents.Contains(parent)||new[]{"Dovizturleri","ST_TABLO_KULLANICI","ST_TABLO_BANKA"}.Contains(parent,StringComparer.OrdinalIgnoreCase))continue;
var parentAlias="fk"+parents.Count;
// A copy of the chain is passed so the parent's add and remove leave the caller's set untouched. A
// parent that throws CardRuleException is left out; other exceptions, such as a cycle, propagate.
try{var parentCondition=await Condition(parent,ct,new HashSet<string>(parents,StringComparer.OrdinalIgnoreCase),parentAlias);
clauses.Add($"EXISTS(SELECT 1 FROM {Prefix}{Quote(parent)} {Quote(parentAlias)} WHERE "+string.Join(" AND ",group.Select(r=>$"{Quote(parentAlias)}.{Quote(Convert.ToString(r["parentColumn"])!)}={alias}.{Quote(Convert.ToString(r["childColumn"])!)}"))+" AND "+parentCondition+")");}
catch(CardRuleException){}}
if(clauses.Count==0&&required)throw new CardRuleException("Rapor tablosunun şirket kapsamı veya güvenilir üst kayıt ilişkisi bulunamadı: "+table);
return clauses.Count==0?"1=1":string.Join(" AND ",clauses);}
private const string MobileCompanyParameter="@__mobileCompany";
private string CompanySql=>database is null?MobileCompanyParameter:Literal(company);
// Metadata-scoped SQL compiler: supported SELECT nodes are handled, while
// derived tables, CTEs, SQL functions and views are compiled in their defining
// scope. Unknown dynamic SQL remains fail-closed.
internal Task<string> Rewrite(string sql,CancellationToken ct)=>RewriteSql(sql,ct,new(StringComparer.OrdinalIgnoreCase),0);
/// <summary>
/// Rewrites each argument alone as a one-column SELECT, so tables and functions inside arguments
/// are scoped before being placed into a call. DEFAULT passes through for Function to resolve.
/// </summary>
private async Task<string[]> Arguments(IEnumerable<ScalarExpression> arguments,CancellationToken ct,HashSet<string> stack,int depth){
var result=new List<string>();
foreach(var argument in arguments){var probe=Generate(argument);if(probe.Trim().Equals("DEFAULT",StringComparison.OrdinalIgnoreCase))result.Add(probe);
else{var rewritten=await RewriteSql("SELECT "+probe+" AS [__argument]",ct,stack,depth+1);var select=(QuerySpecification)((SelectStatement)Parse(rewritten).Batches[0].Statements[0]).QueryExpression;result.Add(Generate(((SelectScalarExpression)select.SelectElements[0]).Expression));}}
return result.ToArray();}
/// <summary>
/// Decides whether a scalar function may stay as a direct call. Its body must pass Guard, read no
/// table and call only qualified SQL scalar functions that pass the same test, each checked in its
/// own database scope. Any other case returns false, and Function then inlines the body.
/// </summary>
private async Task<bool> Pure(FunctionStatementBody body,CancellationToken ct,HashSet<string> stack,int depth){
if(depth>32)throw new CardRuleException("Rapor fonksiyon bağımlılığı çok derin.");
// Any table reference, including a table variable, means the body reads data.
var nodes=Nodes(body).ToArray();Guard(nodes);if(nodes.Any(n=>n is TableReference))return false;
// Only calls with a call target, that is schema-qualified user functions, are followed; built-in
// calls have none.
foreach(var call in nodes.OfType<FunctionCall>().Where(f=>f.CallTarget!=null)){if(call.CallTarget is not MultiPartIdentifierCallTarget target)return false;
var source=await Source(target.MultiPartIdentifier.Identifiers.Concat([call.FunctionName]).ToList(),ct);
var next=Enter(stack,source.Prefix+call.FunctionName.Value);var callee=await source.Object(call.FunctionName.Value,ct);
if(callee.Type!="FN"||callee.Definition==null)return false;
var calleeBody=Parse(callee.Definition).Batches.SelectMany(b=>b.Statements).OfType<FunctionStatementBody>().SingleOrDefault();
if(calleeBody==null||!await source.Pure(calleeBody,ct,next,depth+1))return false;}
return true;}
/// <summary>
/// Expands a call to a scalar (FN) or inline table-valued (IF) SQL function; other kinds are
/// rejected. Arguments arrive already rewritten. A pure scalar function stays a prefixed call.
/// Otherwise the body becomes a query, the parameters are bound through a derived row of cast
/// arguments, and the body runs under CROSS APPLY.
/// </summary>
private async Task<string> Function(string name,string[] arguments,CancellationToken ct,HashSet<string> stack,int depth,bool table){
var next=Enter(stack,Prefix+name);var (type,definition)=await Object(name,ct);
if((type!="FN"&&type!="IF")||definition==null)throw new CardRuleException("Şifreli, CLR veya çok deyimli tablo fonksiyonu henüz kapsamlı açılamıyor: "+name);
var body=Parse(definition).Batches.SelectMany(b=>b.Statements).OfType<FunctionStatementBody>().SingleOrDefault()
?? throw new CardRuleException("SQL fonksiyon tanımı çözümlenemedi: "+name);
// The counts must match exactly, because T-SQL calls spell out DEFAULT for omitted parameters.
if(arguments.Length!=body.Parameters.Count)throw new ArgumentException("SQL fonksiyon parametre sayısı uyuşmuyor: "+name);
if(!table&&type=="FN"&&await Pure(body,ct,next,depth))return Prefix+Quote(name)+"("+string.Join(',',arguments)+")";
// A scalar body wrapped in a single BEGIN...END is unwrapped for ScalarBody.
var statements=body.StatementList?.Statements;if(statements?.Count==1&&statements[0] is BeginEndBlockStatement block)statements=block.StatementList.Statements;
// A table call needs an inline function's RETURN SELECT, and a scalar call needs a scalar return
// type with a statement list; any other pairing throws.
string expression;
if(table&&body.ReturnType is SelectFunctionReturnType selectType)expression=Generate(selectType.SelectStatement);
else if(!table&&body.ReturnType is ScalarFunctionReturnType scalarType&&statements!=null)expression=ScalarBody(statements,Generate(scalarType.DataType));
else throw new CardRuleException("Veri okuyan bu skaler fonksiyonun çok deyimli gövdesi henüz kapsamlı açılamıyor: "+name);
// Parameters are renamed to names unique to this call, such as @qty to @__mobileBinding<guid>0, so
// the later substitution matches only this call's parameters.
var bindingPrefix="@__mobileBinding"+Guid.NewGuid().ToString("N");var bindings=body.Parameters.Select((p,i)=>(p.VariableName.Value,bindingPrefix+i)).ToDictionary(p=>p.Item1,p=>p.Item2,StringComparer.OrdinalIgnoreCase);
var parsedDefinition=Parse(expression);expression=Apply(expression,Nodes(parsedDefinition).OfType<VariableReference>().Where(v=>bindings.ContainsKey(v.Name)).Select(v=>(v.StartOffset,v.FragmentLength,bindings[v.Name])).ToList());
// The renamed body is rewritten in this scope so the tables and functions it uses are filtered;
// variables pass through untouched.
var rewritten=await RewriteSql(expression,ct,next,depth+1);
expression=rewritten;
var replacements=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);var projections=new List<string>();var argsAlias="arg"+Guid.NewGuid().ToString("N");var resultAlias="result"+Guid.NewGuid().ToString("N");
// Each argument becomes column p0, p1, … of one derived row, cast to its declared type; DEFAULT
// takes the declared default and throws if there is none.
for(var index=0;index<arguments.Length;index++){var declaration=body.Parameters[index];var probe=arguments[index].Trim();if(probe.Equals("DEFAULT",StringComparison.OrdinalIgnoreCase))probe=declaration.Value==null?throw new ArgumentException("SQL fonksiyon varsayılanı tanımlı değil."):Generate(declaration.Value);
projections.Add("CAST(("+probe+") AS "+Generate(declaration.DataType)+") AS "+Quote("p"+index));replacements[bindings[declaration.VariableName.Value]]=Quote(argsAlias)+"."+Quote("p"+index);}
// Binding variables are then swapped for column references, so @__mobileBinding<guid>0 becomes
// [arg<guid>].[p0].
var replacedDefinition=Parse(expression);var probeChanges=Nodes(replacedDefinition).OfType<VariableReference>().Where(v=>replacements.ContainsKey(v.Name)).Select(v=>(v.StartOffset,v.FragmentLength,replacements[v.Name])).ToList();expression=Apply(expression,probeChanges);
var select="SELECT "+(projections.Count==0?"1 AS [unused]":string.Join(',',projections));
// A table call exposes all result columns, and a scalar call exposes [__value] inside parentheses,
// so it can stand where the call stood.
var apply="SELECT "+Quote(resultAlias)+(table?".*":".[__value]")+" FROM ("+select+") AS "+Quote(argsAlias)+" CROSS APPLY ("+expression+") AS "+Quote(resultAlias);
return table?apply:"("+apply+")";}
private static string ScalarBody(IList<TSqlStatement> statements,string returnType){
var values=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);var types=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
// Support regenerates the expression, reparses that text so offsets match it, and substitutes the
// tracked variable values.
string Support(string value){var probe=Parse("SELECT "+value+" AS [__v]");var base_=Generate(probe);probe=Parse(base_);var references=Nodes(probe).OfType<VariableReference>().Where(v=>values.ContainsKey(v.Name)).Select(v=>(v.StartOffset,v.FragmentLength,values[v.Name])).ToList();
var selectSupport=(QuerySpecification)((SelectStatement)Parse(Apply(base_,references)).Batches[0].Statements[0]).QueryExpression;return Generate(((SelectScalarExpression)selectSupport.SelectElements[0]).Expression);}
for(var statementIndex=0;statementIndex<statements.Count;statementIndex++){var statement=statements[statementIndex];
// Each value is stored cast to its declared type, with NULL used when there is no initializer.
// Declaring the same name twice throws from Dictionary.Add.
if(statement is DeclareVariableStatement declare){foreach(var declaration in declare.Declarations){types.Add(declaration.VariableName.Value,Generate(declaration.DataType));var value=declaration.Value==null?"NULL":Generate(declaration.Value);values[declaration.VariableName.Value]="CAST(("+Support(value)+") AS "+types[declaration.VariableName.Value]+")";}continue;}
if(statement is SetVariableStatement set){if(set.AssignmentKind!=AssignmentKind.Equals)throw new CardRuleException("SQL fonksiyonunun bu denetim/atama akışı henüz kapsamlı açılamıyor.");
// Assigning a name not declared in the body, such as a parameter, throws.
if(!types.TryGetValue(set.Variable.Name,out var setType))throw new CardRuleException("SQL fonksiyon yerel değişkeni çözümlenemedi.");
values[set.Variable.Name]="CAST(("+Support(Generate(set.Expression))+") AS "+setType+")";continue;}
if(statement is SelectStatement{QueryExpression:QuerySpecification{SelectElements.Count:1}assignment} assign){
if(assignment.SelectElements[0] is not SelectSetVariable variableElement||variableElement.AssignmentKind!=AssignmentKind.Equals||assignment.GroupByClause!=null||assignment.HavingClause!=null||assignment.TopRowFilter!=null||assignment.OrderByClause!=null||assign.WithCtesAndXmlNamespaces!=null)throw new CardRuleException("SQL fonksiyonunun bu denetim/atama akışı henüz kapsamlı açılamıyor.");
// With FROM or WHERE, the assignment could see many rows or none, so it is accepted only when an
// aggregate yields exactly one.
if((assignment.FromClause!=null||assignment.WhereClause!=null)&&!ScalarAggregate(variableElement.Expression))throw new CardRuleException("SQL fonksiyonunda çok satırlı değişken ataması henüz desteklenmiyor.");
// The assignment becomes a plain column, so SELECT @n=COUNT(*) FROM t turns into (SELECT COUNT(*)
// AS [__assigned] FROM t).
assignment.SelectElements.Clear();assignment.SelectElements.Add(new SelectScalarExpression{Expression=variableElement.Expression,ColumnName=new IdentifierOrValueExpression{Identifier=new Identifier{Value="__assigned"}}});
if(!types.TryGetValue(variableElement.Variable.Name,out var assignType))throw new CardRuleException("SQL fonksiyon yerel değişkeni çözümlenemedi.");
values[variableElement.Variable.Name]="CAST(("+Support("("+Generate(assign)+")")+") AS "+assignType+")";continue;}
// Only a RETURN with an expression as the last statement ends the fold.
if(statement is ReturnStatement ret&&statementIndex==statements.Count-1&&ret.Expression!=null)return "SELECT CAST(("+Support(Generate(ret.Expression))+") AS "+returnType+") AS [__value]";
throw new CardRuleException("SQL fonksiyonunun bu denetim/atama akışı henüz kapsamlı açılamıyor.");}
throw new CardRuleException("SQL fonksiyonunun dönüş ifadesi bulunamadı.");}
/// <summary>
/// True when a listed aggregate without OVER appears outside every scalar subquery. SUM(x)+1
/// qualifies, but (SELECT MAX(x) FROM t) alone does not, because that aggregate does not collapse
/// the outer rows.
/// </summary>
private static bool ScalarAggregate(ScalarExpression expression){var nodes=Nodes(expression).ToArray();var nested=nodes.OfType<ScalarSubquery>().ToArray();return nodes.OfType<FunctionCall>().Any(f=>f.OverClause==null&&!nested.Any(q=>f.StartOffset>=q.StartOffset&&f.StartOffset+f.FragmentLength<=q.StartOffset+q.FragmentLength)&&new[]{"SUM","COUNT","COUNT_BIG","MIN","MAX","AVG","STDEV","STDEVP","VAR","VARP","STRING_AGG"}.Contains(f.FunctionName.Value,StringComparer.OrdinalIgnoreCase));}
/// <summary>
/// Accepts exactly one SELECT without INTO. It inlines CTEs at each reference, replaces tables,
/// views and table functions with scoped derived tables, and inlines qualified scalar calls. It
/// also cuts multi-part qualifiers down to the aliases that remain, then splices every change into
/// the original text.
/// </summary>
private async Task<string> RewriteSql(string sql,CancellationToken ct,HashSet<string> stack,int depth){
if(depth>32)throw new CardRuleException("Rapor SQL bağımlılık derinliği sınırını aşıyor.");
var script=Parse(sql);var statement=script.Batches.SelectMany(b=>b.Statements).ToArray();if(statement.Length!=1||statement[0]is not SelectStatement root||root.Into!=null)throw new ArgumentException("Rapor tek, salt okunur SELECT sorgusu olmalıdır.");
var with=root.WithCtesAndXmlNamespaces;var ctes=with?.CommonTableExpressions.ToDictionary(n=>n.ExpressionName.Value,StringComparer.OrdinalIgnoreCase)??new(StringComparer.OrdinalIgnoreCase);
// Nodes inside the WITH clause are skipped here, because each CTE body is rewritten where it is
// referenced.
var nodes=Nodes(script).Where(n=>with==null||n.StartOffset<with.StartOffset||n.StartOffset+n.FragmentLength>with.StartOffset+with.FragmentLength).ToArray();Guard(nodes);
// The WITH clause is removed, keeping any XMLNAMESPACES or change-tracking part.
var changes=new List<(int Index,int Length,string Text)>();if(ctes.Count>0)changes.Add((with!.StartOffset,with.FragmentLength,with.XmlNamespaces==null&&with.ChangeTrackingContext==null?"":Generate(new WithCtesAndXmlNamespaces{XmlNamespaces=with.XmlNamespaces,ChangeTrackingContext=with.ChangeTrackingContext})));
// Joins and derived tables are containers; the tables inside them appear as separate nodes.
foreach(var reference in nodes.OfType<TableReference>()){if(reference is JoinTableReference or JoinParenthesisTableReference or QueryDerivedTable or InlineDerivedTable)continue;
if(reference is SchemaObjectFunctionTableReference function){var functionSource=await Source(function.SchemaObject.Identifiers,ct);var functionSql=await functionSource.Function(function.SchemaObject.BaseIdentifier.Value,await Arguments(function.Parameters,ct,stack,depth),ct,stack,depth+1,true);
changes.Add((function.StartOffset,function.FragmentLength,$"({functionSql}) AS {Quote(function.Alias?.Value??function.SchemaObject.BaseIdentifier.Value)}"));continue;}
if(reference is not NamedTableReference table)throw new CardRuleException("Raporun bu veri kaynağı henüz kapsamlı okunamıyor.");var schemaObject=table.SchemaObject;
// A single-part name matching a CTE is replaced by that CTE's body, preceded by all CTE
// definitions so the body can still use the others.
if(schemaObject.Identifiers.Count==1&&ctes.TryGetValue(schemaObject.BaseIdentifier.Value,out var cte)){var body="WITH "+string.Join(',',ctes.Values.Select(Generate))+" "+Generate(cte.QueryExpression);
// The key includes a SHA-256 of the CTE text, so same-named CTEs stay distinct, while a CTE that
// refers to itself meets the same key and raises the cycle error.
var rewrittenBody=await RewriteSql(body,ct,Enter(stack,Prefix+"cte:"+cte.ExpressionName.Value+":"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Generate(cte.QueryExpression))))),depth+1);
changes.Add((reference.StartOffset,reference.FragmentLength,$"({rewrittenBody}) AS {Quote(table.Alias?.Value??cte.ExpressionName.Value)}"+(cte.Columns.Count>0?"("+string.Join(',',cte.Columns.Select(n=>Quote(n.Value)))+")":"")));continue;}
var source=await Source(schemaObject.Identifiers,ct);
// The reference keeps its alias, or the object name when it has none, so outer qualifiers still
// resolve.
var (type,definition)=await source.Object(schemaObject.BaseIdentifier.Value,ct);var alias=((TableReferenceWithAlias)table).Alias?.Value??schemaObject.BaseIdentifier.Value;
if(table.TemporalClause!=null)throw new CardRuleException("Zamansal tablo raporunun şirket kapsamı henüz doğrulanmadı.");
// Base tables (type U) become (SELECT projection FROM prefix.[table] s WHERE condition) under the
// original alias. requested is null if an unqualified star, or a star qualified by this alias,
// appears. Otherwise it holds every single-part column name in the query plus the names qualified
// by this alias. Other object types throw.
string replacement;
// Views are rewritten in their own database scope from the stored definition, entering the stack
// so that a view reached again through its dependencies is caught as a cycle.
if(type=="V"){var source_name=source.Prefix+schemaObject.BaseIdentifier.Value;var next=Enter(stack,source_name);
var view=Parse(definition??throw new CardRuleException("Şifreli veya okunamayan görünüm açılamıyor.")).Batches.SelectMany(b=>b.Statements).OfType<ViewStatementBody>().SingleOrDefault();
if(view==null)throw new CardRuleException("Görünüm tanımı çözümlenemedi.");
var rewritten=await source.RewriteSql(Text(definition,view.SelectStatement),ct,next,depth+1);
replacement=$"({rewritten}) AS {Quote(alias)}"+(view.Columns.Count>0?"("+string.Join(',',view.Columns.Select(n=>Quote(n.Value)))+")":"");}
else if(type=="U")replacement=$"(SELECT {await source.Projection(schemaObject.BaseIdentifier.Value,ct,stack,depth,nodes.OfType<SelectStarExpression>().Any(st=>st.Qualifier==null||st.Qualifier.Identifiers.Count==0||st.Qualifier.Identifiers[^1].Value.Equals(alias,StringComparison.OrdinalIgnoreCase))?null:nodes.OfType<ColumnReferenceExpression>().Where(c=>c.MultiPartIdentifier!=null&&c.MultiPartIdentifier.Identifiers.Count>0&&(c.MultiPartIdentifier.Identifiers.Count==1||c.MultiPartIdentifier.Identifiers[^2].Value.Equals(alias,StringComparison.OrdinalIgnoreCase))).Select(c=>c.MultiPartIdentifier!.Identifiers[^1].Value).ToHashSet(StringComparer.OrdinalIgnoreCase))} FROM {source.Prefix}{Quote(schemaObject.BaseIdentifier.Value)} s WHERE {await source.Condition(schemaObject.BaseIdentifier.Value,ct)}) AS {Quote(alias)}";
else throw new CardRuleException("Rapor nesnesi tablo/görünüm olarak desteklenmiyor: "+schemaObject.BaseIdentifier.Value);
changes.Add((reference.StartOffset,reference.FragmentLength,replacement));}
// Qualified function calls are user functions; each is resolved in its database scope and replaced
// by a direct call or an inlined scalar subquery.
foreach(var call in nodes.OfType<FunctionCall>().Where(f=>f.CallTarget!=null)){if(call.CallTarget is not MultiPartIdentifierCallTarget target)throw new CardRuleException("Rapor fonksiyon hedefi çözümlenemedi.");var ids=target.MultiPartIdentifier.Identifiers.Concat([call.FunctionName]).ToList();
var source=await Source(ids,ct);var result=await source.Function(call.FunctionName.Value,await Arguments(call.Parameters,ct,stack,depth),ct,stack,depth+1,false);
changes.Add((call.StartOffset,call.FragmentLength,result));}
// Three-or-more-part column names have their prefix validated and are cut to [table].[column], so
// dbo.Orders.Id becomes [Orders].[Id].
foreach(var column in nodes.OfType<ColumnReferenceExpression>()){var ids=column.MultiPartIdentifier?.Identifiers;if(ids?.Count>=3){await Source(ids.Take(ids.Count-1).ToList(),ct);changes.Add((column.StartOffset,column.FragmentLength,Quote(ids[^2].Value)+"."+Quote(ids[^1].Value)));}}
// Qualified stars are cut the same way, so dbo.Orders.* becomes [Orders].*.
foreach(var star in nodes.OfType<SelectStarExpression>()){var ids=star.Qualifier?.Identifiers;if(ids?.Count>=2){await Source(ids,ct);changes.Add((star.StartOffset,star.FragmentLength,Quote(ids[^1].Value)+".*"));}}
return Apply(sql,changes);}
/// <summary>
/// A name needs one to three non-blank parts, except an empty schema in db..name. A given schema
/// must be dbo, and # objects are refused. Short names, or names in this scope's database, stay in
/// this scope. Another database is resolved once and cached; access is denied if there is no
/// resolver, or if it returns a different database or no company. The child scope keeps the
/// connection, transaction, timeout and hidden setting, but uses the resolved company and access.
/// </summary>
private async Task<MobileReportQueryScope> Source(IList<Identifier> parts,CancellationToken ct){if(parts.Count<1||parts.Count>3||parts.Select((p,i)=>(p,i)).Any(x=>string.IsNullOrWhiteSpace(x.p.Value)&&!(parts.Count==3&&x.i==1))||parts.Count>=2&&!string.IsNullOrEmpty(parts[^2].Value)&&!parts[^2].Value.Equals("dbo",StringComparison.OrdinalIgnoreCase)||parts[^1].Value.StartsWith('#'))throw new CardRuleException("Rapor kaynağının sunucu/şema kapsamı doğrulanamıyor.");if(parts.Count<3)return this;var db=parts[0].Value;if(db.Equals(database??conn.Database,StringComparison.OrdinalIgnoreCase))return this;if(databases.TryGetValue(db,out var cached))return cached;if(resolveDatabase is null)throw new ErpAccessDeniedException();var resolved=await resolveDatabase(db,ct);if(!db.Equals(resolved.Database,StringComparison.OrdinalIgnoreCase)||string.IsNullOrWhiteSpace(resolved.Company))throw new ErpAccessDeniedException();return databases[db]=new(conn,tx,resolved.Company,resolved.Access,timeout,resolveDatabase,resolved.Database,hidden);}
/// <summary>
/// Quote doubles closing brackets and Literal doubles single quotes, so Quote("a]b") gives [a]]b]
/// and Literal("it's") gives N'it''s'.
/// </summary>
private static string Quote(string value)=>"["+value.Replace("]","]]")+"]";private static string Literal(string value)=>"N'"+value.Replace("'","''")+"'";
/// <summary>
/// Matches case-insensitively anywhere in the name, so KullaniciSifresi is hidden because it
/// contains sifre.
/// </summary>
private static bool SensitiveColumn(string name)=>new[]{"parola","sifre","password","secret","apikey","accesstoken","connectionstring","baglantidizesi"}.Any(part=>name.Contains(part,StringComparison.OrdinalIgnoreCase));
/// <summary>
/// When hidden is set, names starting with Kullanici or Web, and the name Sirketler, are denied
/// outright. A missing object throws, and definition is null for tables and encrypted modules. The
/// type code is trimmed because sys.objects.type is padded, so "U " becomes "U".
/// </summary>
private async Task<(string? Type,string? Definition)> Object(string name,CancellationToken ct){if(hidden.HasValue&&(name.StartsWith("Kullanici",StringComparison.OrdinalIgnoreCase)||name.StartsWith("Web",StringComparison.OrdinalIgnoreCase)||name.Equals("Sirketler",StringComparison.OrdinalIgnoreCase)))throw new ErpAccessDeniedException();var row=(await Metadata($"SELECT o.type,m.definition FROM {Catalog}sys.objects o JOIN {Catalog}sys.schemas s ON s.schema_id=o.schema_id LEFT JOIN {Catalog}sys.sql_modules m ON m.object_id=o.object_id WHERE s.name=N'dbo' AND o.name=@name",ct,("@name",name))).SingleOrDefault()??throw new CardRuleException("Rapor SQL nesnesi bulunamadı: "+name);return(Convert.ToString(row["type"])!.Trim(),row.GetValueOrDefault("definition") as string);}
/// <summary>
/// Empty text, more than 2,000,000 characters or any syntax error throws ArgumentException; quoted
/// identifiers are on.
/// </summary>
private static TSqlScript Parse(string sql){if(string.IsNullOrWhiteSpace(sql)||sql.Length>2_000_000)throw new ArgumentException("Rapor SELECT sorgusu gerekli veya boyut sınırını aşıyor.");TSqlScript? script=new TSql160Parser(true).Parse(new StringReader(sql),out var errors)as TSqlScript;if(errors.Count>0||script==null)throw new ArgumentException("Rapor SQL sorgusunun sözdizimi geçersiz.");return script;}
/// <summary>
/// Text copies a fragment's original characters by offset, while Generate rebuilds SQL text from
/// the tree, which normalizes layout.
/// </summary>
private static string Text(string sql,TSqlFragment fragment)=>sql.Substring(fragment.StartOffset,fragment.FragmentLength);private static string Generate(TSqlFragment fragment){new Sql160ScriptGenerator().GenerateScript(fragment,out var text);return text;}
/// <summary>
/// A change lying wholly inside a different change is dropped, and the rest are applied from the
/// highest offset down so earlier offsets stay valid.
/// </summary>
private static string Apply(string sql,List<(int Index,int Length,string Text)> changes){foreach(var c in changes.Where(x=>!changes.Any(y=>y.Index<=x.Index&&y.Index+y.Length>=x.Index+x.Length&&(y.Index!=x.Index||y.Length!=x.Length))).OrderByDescending(x=>x.Index))sql=sql.Remove(c.Index,c.Length).Insert(c.Index,c.Text);return sql;}
private static void Guard(IEnumerable<TSqlFragment> nodes){if(nodes.Any(n=>n is NextValueForExpression or ExecuteStatement||n is FunctionCall f&&new[]{"OBJECT_DEFINITION","OBJECT_ID","COL_NAME","COL_LENGTH","DB_NAME","DB_ID","SCHEMA_NAME","SCHEMA_ID","SUSER_SNAME","SUSER_NAME","USER_NAME","IS_SRVROLEMEMBER","HAS_PERMS_BY_NAME"}.Contains(f.FunctionName.Value,StringComparer.OrdinalIgnoreCase)))throw new CardRuleException("Rapor SQL kaynağı kapsamı doğrulanamayan sistem/çalıştırma ifadesi içeriyor.");}
/// <summary>
/// Returns a copy of the stack with key added, so each branch carries only its own chain; a key
/// already present throws the cycle error.
/// </summary>
private static HashSet<string> Enter(HashSet<string> stack,string key){var next=new HashSet<string>(stack,StringComparer.OrdinalIgnoreCase);if(!next.Add(key))throw new CardRuleException("Rapor SQL bağımlılığı döngü içeriyor.");return next;}
/// <summary>
/// Visits every fragment under root by reflecting over public instance properties, following single
/// fragments and fragment collections. The token stream and indexers are skipped, and a
/// reference-equality set yields each node once.
/// </summary>
private static IEnumerable<TSqlFragment> Nodes(TSqlFragment root){var seen=new HashSet<TSqlFragment>(ReferenceEqualityComparer.Instance);var queue=new Stack<TSqlFragment>();queue.Push(root);while(queue.Count>0){var node=queue.Pop();if(!seen.Add(node))continue;yield return node;foreach(var p in node.GetType().GetProperties(BindingFlags.Instance|BindingFlags.Public)){if(p.Name=="ScriptTokenStream"||p.GetIndexParameters().Length>0)continue;var value=p.GetValue(node);if(value is TSqlFragment f)queue.Push(f);else if(value is IEnumerable e and not string)foreach(var item in e)if(item is TSqlFragment child)queue.Push(child);}}}}
