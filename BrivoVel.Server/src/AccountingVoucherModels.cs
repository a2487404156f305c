using System.Text.Json.Serialization;

namespace BrivoVel.Server;

/// <summary>
/// AccountingVoucherModels.cs - Models riguardanti i requerimenti e le risposte di salvataggio, conferma e controllo di una registrazione contabile
/// </summary>
/// <param name="Id">Identificativo della registrazione contabile</param>
/// <param name="Version">Versione dell'applicazione</param>
/// <param name="Scope">Scope di filtro dati</param>
/// <param name="Type">Tipo della registrazione contabile</param>
/// <param name="Number">Numero della registrazione contabile</param>
/// <param name="NumberMode">Modalità di composizione del numero della registrazione contabile</param>
/// <param name="NumberTemplateId">Identificativo del template di numerazione</param>
/// <param name="Date">Data della registrazione contabile</param>
/// <param name="Department">Ufficio della registrazione contabile</param>
/// <param name="Status">Stato di lavorazione della registrazione contabile</param>
/// <param name="DocumentNumber">Numero di protocollo/documento</param>
/// <param name="SpecialCode">Codice sterile</param>
/// <param name="Description">Note di testata (fattura interna/esterna)</param>
/// <param name="Hidden">Indica se la registrazione contabile è nascosta in contabilità</param>
/// <param name="FormBaBs">Indica se la registrazione contabile è nasceta da fattura immediata in contabilità</param>
/// <param name="NoDocument">Indica se la registrazione contabile non genera documento</param>
/// <param name="DocumentType">Tipo documento</param>
/// <param name="OtherDocumentType">Altro tipo documento</param>
/// <param name="DocumentDate">Data documento</param>
/// <param name="ELedgerNumber">Identificativo del documento nel registro e-sign</param>
/// <param name="NotPayment">Indica se la registrazione contabile non genera pagamenti</param>
/// <param name="PaymentType">Tipo pagamenti (incasso/pagamento)</param>
/// <param name="Lines">Righe della registrazione contabile</param>
internal sealed record AccountingVoucherSave
{
    /// <summary>
    /// AccountingVoucherModels.cs - Modello di salvataggio riguardante una registrazione contabile
    /// </summary>
    /// <param name="Id">Identificativo della registrazione contabile</param>
    /// <param name="Version">Versione dell'applicazione</param>
    /// <param name="Scope">Scope di filtro dati</param>
    /// <param name="Type">Tipo della registrazione contabile</param>
    /// <param name="Number">Numero della registrazione contabile</param>
    /// <param name="NumberMode">Modalità di composizione del numero della registrazione contabile</param>
    /// <param name="NumberTemplateId">Identificativo del template di numerazione</param>
    /// <param name="Date">Data della registrazione contabile</param>
    /// <param name="Department">Ufficio della registrazione contabile</param>
    /// <param name="Status">Stato di lavorazione della registrazione contabile</param>
    /// <param name="DocumentNumber">Numero di protocollo/documento</param>
    /// <param name="SpecialCode">Codice sterile</param>
    /// <param name="Description">Note di testata (fattura interna/esterna)</param>
    /// <param name="Hidden">Indica se la registrazione contabile è nascosta in contabilità</param>
    /// <param name="FormBaBs">Indica se la registrazione contabile è nasceta da fattura immediata in contabilità</param>
    /// <param name="NoDocument">Indica se la registrazione contabile non genera documento</param>
    /// <param name="DocumentType">Tipo documento</param>
    /// <param name="OtherDocumentType">Altro tipo documento</param>
    /// <param name="DocumentDate">Data documento</param>
    /// <param name="ELedgerNumber">Identificativo del documento nel registro e-sign</param>
    /// <param name="NotPayment">Indica se la registrazione contabile non genera pagamenti</param>
    /// <param name="PaymentType">Tipo pagamenti (incasso/pagamento)</param>
    /// <param name="Lines">Righe della registrazione contabile</param>
    public AccountingVoucherSave(int Id, string Version, string Scope, int Type, string Number, string NumberMode, int NumberTemplateId, DateTime Date, string Department, int Status, string DocumentNumber, string SpecialCode, string Description, bool? Hidden, bool FormBaBs, bool NoDocument, int DocumentType, string OtherDocumentType, DateTime? DocumentDate, string ELedgerNumber, bool NotPayment, int PaymentType, List<AccountingVoucherLine> Lines)
    {
        // Each parameter has the same name as a property, so the this. prefix is what sends these
        // assignments to the properties. Without it, each parameter would be assigned to itself
        // and every property would keep its default. System.Text.Json binds this constructor by
        // matching parameter names to property names, so renaming only a parameter or only a
        // property breaks deserialization. The init accessors also let a with expression change
        // values without running this constructor.
        this.Id = Id;
        // None of the string parameters are checked. A property missing from the JSON arrives here
        // as null and is stored as null.
        this.Version = Version;
        this.Scope = Scope;
        this.Type = Type;
        this.Number = Number;
        this.NumberMode = NumberMode;
        this.NumberTemplateId = NumberTemplateId;
        // Date has no default value, so when the JSON omits it System.Text.Json passes
        // default(DateTime). Nothing in this record rejects that value.
        this.Date = Date;
        this.Department = Department;
        this.Status = Status;
        this.DocumentNumber = DocumentNumber;
        this.SpecialCode = SpecialCode;
        this.Description = Description;
        // Hidden is nullable, so null stays a third state separate from false and reaches
        // consumers unchanged.
        this.Hidden = Hidden;
        this.FormBaBs = FormBaBs;
        this.NoDocument = NoDocument;
        this.DocumentType = DocumentType;
        this.OtherDocumentType = OtherDocumentType;
        // DocumentDate stays null when no document date is sent. Unlike Date, it never falls back
        // to a default date.
        this.DocumentDate = DocumentDate;
        this.ELedgerNumber = ELedgerNumber;
        this.NotPayment = NotPayment;
        this.PaymentType = PaymentType;
        // The list reference is stored as given and is not copied, so later changes to the
        // caller's list also show in Lines. A null or empty list is accepted without any check.
        this.Lines = Lines;
    }

    /// <summary>
    /// Identificativo della registrazione contabile
    /// </summary>
    public int Id { get; init; }

    /// <summary>
    /// Versione dell'applicazione
    /// </summary>
    public string Version { get; init; }

    /// <summary>
    /// Scope di filtro dati
    /// </summary>
    public string Scope { get; init; }

    /// <summary>
    /// Tipo della registrazione contabile
    /// </summary>
    public int Type { get; init; }

    /// <summary>
    /// Numero della registrazione contabile
    /// </summary>
    public string Number { get; init; }

    /// <summary>
    /// Modalità di composizione del numero della registrazione contabile
    /// </summary>
    public string NumberMode { get; init; }

    /// <summary>
    /// Identificativo del template di numerazione
    /// </summary>
    public int NumberTemplateId { get; init; }

    /// <summary>
    /// Data della registrazione contabile
    /// </summary>
    public DateTime Date { get; init; }

    /// <summary>
    /// Ufficio della registrazione contabile
    /// </summary>
    public string Department { get; init; }

    /// <summary>
    /// Stato di lavorazione della registrazione contabile
    /// </summary>
    public int Status { get; init; }

    /// <summary>
    /// Numero di protocollo/documento
    /// </summary>
    public string DocumentNumber { get; init; }

    /// <summary>
    /// Codice sterile
    /// </summary>
    public string SpecialCode { get; init; }

    /// <summary>
    /// Note di testata
    /// </summary>
    public string Description { get; init; }

    /// <summary>
    /// Indica se la registrazione contabile è nascosta in contabilità
    /// </summary>
    public bool? Hidden { get; init; }

    /// <summary>
    /// Indica se la registrazione contabile è nasceta da fattura immediata in contabilità
    /// </summary>
    public bool FormBaBs { get; init; }

    /// <summary>
    /// Indica se la registrazione contabile non genera documento
    /// </summary>
    public bool NoDocument { get; init; }

    /// <summary>
    /// Tipo documento
    /// </summary>
    public int DocumentType { get; init; }

    /// <summary>
    /// Altro tipo documento
    /// </summary>
    public string OtherDocumentType { get; init; }

    /// <summary>
    /// Data documento
    /// </summary>
    public DateTime? DocumentDate { get; init; }

    /// <summary>
    /// Identificativo del documento nel registro e-sign
    /// </summary>
    public string ELedgerNumber { get; init; }

    /// <summary>
    /// Indica se la registrazione contabile non genera pagamenti
    /// </summary>
    public bool NotPayment { get; init; }

    /// <summary>
    /// Tipo pagamenti (incasso/pagamento)
    /// </summary>
    public int PaymentType { get; init; }

    /// <summary>
    /// Righe della registrazione contabile
    /// </summary>
    public List<AccountingVoucherLine> Lines { get; init; }
}

/// <summary>
/// AccountingVoucherModels.cs - Modelli riguardanti i dati di una operazione su una registrazione contabile
/// </summary>
/// <param name="Id">Identificativo della registrazione contabile</param>
/// <param name="Version">Versione dell'applicazione</param>
/// <param name="Scope">Scope di filtro dati</param>
/// <param name="Confirmed">Indica se l'utente ha confermato i dati</param>
/// <param name="Checked">Indica se l'utente ha visionato la verifica dei dati</param>
internal sealed record AccountingVoucherCommand
{
    /// <summary>
    /// AccountingVoucherModels.cs - Modello di request riguardante i dati di una operazione nei confronti di un documento
    /// </summary>
    /// <param name="Id">Identificativo del documento</param>
    /// <param name="Version">Versione dell'applicazione</param>
    /// <param name="Scope">Scope di filtro dati</param>
    /// <param name="Confirmed">Indica se l'utente ha confermato i dati</param>
    /// <param name="Checked">Indica se l'utente ha visionato la verifica dei dati</param>
    public AccountingVoucherCommand(int Id, string Version, string Scope, bool Confirmed = false, bool? Checked = null)
    {
        // As in the save model, the parameters hide the properties, so the this. prefix is
        // required. The names must still match the properties for System.Text.Json to bind this
        // constructor.
        this.Id = Id;
        this.Version = Version;
        this.Scope = Scope;
        // When the JSON omits Confirmed, the default false is used. An operation therefore counts
        // as unconfirmed unless the client sends true.
        this.Confirmed = Confirmed;
        // Checked defaults to null rather than false, which keeps a value that was never sent
        // apart from an explicit false.
        this.Checked = Checked;
    }

    /// <summary>
    /// Identificativo del documento
    /// </summary>
    public int Id { get; init; }

    /// <summary>
    /// Versione dell'applicazione
    /// </summary>
    public string Version { get; init; }

    /// <summary>
    /// Scope di filtro dati
    /// </summary>
    public string Scope { get; init; }

    /// <summary>
    /// Indica se l'utente ha confermato i dati
    /// </summary>
    public bool Confirmed { get; init; }

    /// <summary>
    /// Indica se l'utente ha visionato la verifica dei dati
    /// </summary>
    public bool? Checked { get; init; }
}
