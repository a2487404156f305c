/*
 * Defines the JSON shapes used for reconciliation calls: a create request with customer, balance
 * and optional survey questions, the create response, a call record, a result payload with survey
 * answers, and transcript segments. Every property is bound to a fixed camelCase JSON key through
 * Newtonsoft.Json attributes, so renaming a C# property leaves the wire format unchanged, but
 * editing an attribute string changes the contract. A request nests AramaAnketSorusu items and a
 * result nests AramaAnketCevabi items. The response, record and result types all carry queryGuid,
 * externalReference, attemptCount and nextAttemptAt.
 */
using Newtonsoft.Json;

namespace BrivoVel.Server.Online
{
    /// <summary>
    /// Mutabakat arama olusturma istegi govdesi.
    /// </summary>
    public sealed class AramaMutabakatOlusturIstek
    {
        /// <summary>
        /// These identity and contact properties have no NullValueHandling, so a null is written as
        /// JSON null rather than left out.
        /// </summary>
        [JsonProperty("tenantId")]
        public string TenantId { get; set; }

        [JsonProperty("sourceSystem")]
        public string SourceSystem { get; set; }

        [JsonProperty("callPurpose")]
        public string CallPurpose { get; set; }

        [JsonProperty("callingCompanyName")]
        public string CallingCompanyName { get; set; }

        [JsonProperty("externalReference")]
        public string ExternalReference { get; set; }

        [JsonProperty("customerCode")]
        public string CustomerCode { get; set; }

        [JsonProperty("customerName")]
        public string CustomerName { get; set; }

        [JsonProperty("phoneNumber")]
        public string PhoneNumber { get; set; }

        /// <summary>
        /// From here on, request properties use NullValueHandling.Ignore, so a null value removes
        /// the key from the serialized body. ReconciliationDate is a plain string, so its format is
        /// whatever the caller sets.
        /// </summary>
        [JsonProperty("reconciliationDate", NullValueHandling = NullValueHandling.Ignore)]
        public string ReconciliationDate { get; set; }

        /// <summary>
        /// Nullable, so an unset balance is omitted rather than sent as 0.
        /// </summary>
        [JsonProperty("balance", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? Balance { get; set; }

        [JsonProperty("currency", NullValueHandling = NullValueHandling.Ignore)]
        public string Currency { get; set; }

        [JsonProperty("balanceDirection", NullValueHandling = NullValueHandling.Ignore)]
        public string BalanceDirection { get; set; }

        /// <summary>
        /// A null list omits surveyQuestions, while an empty list is still written as [].
        /// </summary>
        [JsonProperty("surveyQuestions", NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.List<AramaAnketSorusu> SurveyQuestions { get; set; }
    }

    /// <summary>
    /// Anket sorusu.
    /// </summary>
    public sealed class AramaAnketSorusu
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("answerType")]
        public string AnswerType { get; set; }

        /// <summary>
        /// Both bounds are omitted when null, and nothing here checks that MinValue is at most
        /// MaxValue.
        /// </summary>
        [JsonProperty("minValue", NullValueHandling = NullValueHandling.Ignore)]
        public int? MinValue { get; set; }

        [JsonProperty("maxValue", NullValueHandling = NullValueHandling.Ignore)]
        public int? MaxValue { get; set; }
    }

    /// <summary>
    /// Anket sorusuna verilen cevap.
    /// </summary>
    public sealed class AramaAnketCevabi
    {
        /// <summary>
        /// The similar-looking keys questionId/id, text/value/answer and booleanValue/boolean are
        /// separate properties. On deserialization each one is filled only when its own key is
        /// present, so a reader has to check each alternative.
        /// </summary>
        [JsonProperty("questionId")]
        public string QuestionId { get; set; }

        [JsonProperty("question")]
        public string Question { get; set; }

        [JsonProperty("answerType")]
        public string AnswerType { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        /// <summary>
        /// Rating and BooleanValue are nullable without Ignore, so they serialize as JSON null when
        /// unset.
        /// </summary>
        [JsonProperty("rating")]
        public int? Rating { get; set; }

        [JsonProperty("booleanValue")]
        public bool? BooleanValue { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("answer")]
        public string Answer { get; set; }

        [JsonProperty("boolean")]
        public bool? Boolean { get; set; }
    }

    /// <summary>
    /// Mutabakat arama olusturma cevabi.
    /// </summary>
    public sealed class AramaMutabakatOlusturYanit
    {
        /// <summary>
        /// Id is a non-nullable Guid: an absent key leaves its default value, while a malformed
        /// string makes Newtonsoft.Json throw during deserialization.
        /// </summary>
        [JsonProperty("id")]
        public System.Guid Id { get; set; }

        [JsonProperty("tenantId")]
        public string TenantId { get; set; }

        [JsonProperty("sourceSystem")]
        public string SourceSystem { get; set; }

        [JsonProperty("callPurpose")]
        public string CallPurpose { get; set; }

        [JsonProperty("callTitle")]
        public string CallTitle { get; set; }

        [JsonProperty("externalReference")]
        public string ExternalReference { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// AttemptCount is non-nullable, so a missing key reads as 0 and cannot be told apart from
        /// a real zero.
        /// </summary>
        [JsonProperty("attemptCount")]
        public int AttemptCount { get; set; }

        /// <summary>
        /// Null when the key is absent or JSON null, and the offset in the text is preserved.
        /// </summary>
        [JsonProperty("nextAttemptAt")]
        public System.DateTimeOffset? NextAttemptAt { get; set; }

        [JsonProperty("result")]
        public string Result { get; set; }

        /// <summary>
        /// QueryGuid behaves like Id: it is non-nullable and keeps its default when absent.
        /// </summary>
        [JsonProperty("queryGuid")]
        public System.Guid QueryGuid { get; set; }
    }

    /// <summary>
    /// Mutabakat arama kaydi.
    /// </summary>
    public sealed class AramaMutabakatKayit
    {
        /// <summary>
        /// Compared with the response, the record adds the caller and customer fields and has no
        /// sourceSystem.
        /// </summary>
        [JsonProperty("id")]
        public System.Guid Id { get; set; }

        [JsonProperty("queryGuid")]
        public System.Guid QueryGuid { get; set; }

        [JsonProperty("tenantId")]
        public string TenantId { get; set; }

        [JsonProperty("callPurpose")]
        public string CallPurpose { get; set; }

        [JsonProperty("callTitle")]
        public string CallTitle { get; set; }

        [JsonProperty("callingCompanyName")]
        public string CallingCompanyName { get; set; }

        [JsonProperty("customerCode")]
        public string CustomerCode { get; set; }

        [JsonProperty("customerName")]
        public string CustomerName { get; set; }

        [JsonProperty("externalReference")]
        public string ExternalReference { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("attemptCount")]
        public int AttemptCount { get; set; }

        [JsonProperty("nextAttemptAt")]
        public System.DateTimeOffset? NextAttemptAt { get; set; }

        [JsonProperty("result")]
        public string Result { get; set; }
    }

    /// <summary>
    /// Mutabakat arama sonuc verisi.
    /// </summary>
    public sealed class AramaMutabakatSonuc
    {
        [JsonProperty("queryGuid")]
        public System.Guid QueryGuid { get; set; }

        [JsonProperty("externalReference")]
        public string ExternalReference { get; set; }

        /// <summary>
        /// TaskStatus and ReconciliationStatus are independent free strings. No allowed values are
        /// defined here.
        /// </summary>
        [JsonProperty("taskStatus")]
        public string TaskStatus { get; set; }

        [JsonProperty("attemptCount")]
        public int AttemptCount { get; set; }

        [JsonProperty("nextAttemptAt")]
        public System.DateTimeOffset? NextAttemptAt { get; set; }

        [JsonProperty("reconciliationStatus")]
        public string ReconciliationStatus { get; set; }

        /// <summary>
        /// The balance and its currency are separate, and nothing converts or validates the pair.
        /// </summary>
        [JsonProperty("counterpartyBalance")]
        public decimal? CounterpartyBalance { get; set; }

        [JsonProperty("counterpartyCurrency")]
        public string CounterpartyCurrency { get; set; }

        [JsonProperty("specialNote")]
        public string SpecialNote { get; set; }

        [JsonProperty("detailResult")]
        public string DetailResult { get; set; }

        /// <summary>
        /// Null when surveyAnswers is absent, not an empty list.
        /// </summary>
        [JsonProperty("surveyAnswers")]
        public System.Collections.Generic.List<AramaAnketCevabi> SurveyAnswers { get; set; }
    }

    /// <summary>
    /// Arama transkriptinin tek parcasi.
    /// </summary>
    public sealed class AramaMutabakatTranskriptParca
    {
        /// <summary>
        /// AttemptNo and Sequence default to 0 when absent. Nothing here orders segments, so
        /// callers sort by attempt and then sequence if they need order.
        /// </summary>
        [JsonProperty("attemptNo")]
        public int AttemptNo { get; set; }

        [JsonProperty("sequence")]
        public int Sequence { get; set; }

        [JsonProperty("speaker")]
        public string Speaker { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        /// <summary>
        /// Timing is optional, so a segment without offsets reads StartMs and EndMs as null.
        /// </summary>
        [JsonProperty("startMs")]
        public int? StartMs { get; set; }

        [JsonProperty("endMs")]
        public int? EndMs { get; set; }

        [JsonProperty("receivedAt")]
        public System.DateTimeOffset? ReceivedAt { get; set; }
    }
}
