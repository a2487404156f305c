// Client proxy and data types of the Uyumsoft integration service (IIntegration) with the operations and members
// ElectronicBridge calls. The stand-in in stubs/EInvoiceProviders serializes the same types.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using System.Xml.Serialization;

namespace ObroTia.Uyumsoft {
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class Response {
        /// <summary>
        /// Property names are the element names, and all these types share the tempuri.org
        /// namespace, so no property can be renamed without changing the message. An absent
        /// IsSucceded reads as false.
        /// </summary>
        public bool IsSucceded { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class FlagResponse : Response {
        /// <summary>
        /// XmlSerializer writes base members first, so IsSucceded precedes Value in every derived
        /// response. Value is a non-nullable bool, so an absent element and false read the same.
        /// </summary>
        public bool Value { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class UserAlias {
        public string Alias { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class UserAliasses {
        public UserAlias[] ReceiverboxAliases { get; set; }
        public UserAlias[] SenderboxAliases { get; set; }
        public UserAlias[] DespatchReceiverboxAliases { get; set; }
        public UserAlias[] DespatchSenderboxAliases { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class UserAliassesResponse : Response {
        public UserAliasses Value { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class InvoiceStatusWithLog {
        public string InvoiceId { get; set; }
        public string Status { get; set; }
        public string StatusCode { get; set; }
        public string Message { get; set; }
        public string EnvelopeStatusCode { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class InvoiceStatusWithLogResponse : Response {
        public InvoiceStatusWithLog[] Value { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class DocumentResponseStatusInfo {
        public string InvoiceId { get; set; }
        public string Status { get; set; }
        public string StatusCode { get; set; }
        public string Message { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class DocumentResponseStatusResponse : Response {
        public DocumentResponseStatusInfo[] Value { get; set; }
    }
    /// <summary>
    /// Enum values travel by member name, Approved or Rejected. A name the enum lacks fails
    /// deserialization of the whole response.
    /// </summary>
    [XmlType(Namespace="http://tempuri.org/")]
    public enum DocumentResponseStatus { Approved, Rejected }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class DocumentResponseInfo {
        public string InvoiceId { get; set; }
        /// <summary>
        /// A DocumentResponseInfo whose ResponseStatus is never set is sent as Approved, the enum's
        /// zero value.
        /// </summary>
        public DocumentResponseStatus ResponseStatus { get; set; }
        public string Reason { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class InvoiceIdentity {
        public string Id { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class InvoiceIdentitiesResponse : Response {
        public InvoiceIdentity[] Value { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class InvoiceData {
        public byte[] Data { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class InvoiceDataResponse : Response {
        public InvoiceData Value { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class InboxInvoiceListQueryModel {
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        /// <summary>
        /// An unset DateTime is written as 0001-01-01T00:00:00 rather than left out. The offset
        /// written follows Kind: Utc gets Z, Local gets this machine's offset and Unspecified gets
        /// none, so the same instant can reach the service in different forms.
        /// </summary>
        public DateTime CreateStartDate { get; set; }
        public DateTime CreateEndDate { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class InboxInvoiceListItem : InvoiceListItemBase {
        public string DocumentId { get; set; }
        public string InvoiceId { get; set; }
        public DateTime ExecutionDate { get; set; }
        public string TargetTcknVkn { get; set; }
        public string TargetTitle { get; set; }
        public string TypeCode { get; set; }
        public string DocumentCurrencyCode { get; set; }
        /// <summary>
        /// Amounts are parsed as xs:decimal with invariant formatting. One malformed value fails
        /// the entire list response, unlike the string amounts of the QueryDocumentWS types.
        /// </summary>
        public decimal PayableAmount { get; set; }
        public decimal TaxExclusiveAmount { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal ExchangeRate { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// The Kind of the value read back follows the text: a trailing Z gives Utc, an offset
        /// gives Local converted to this machine, and no offset gives Unspecified.
        /// </summary>
        public DateTime CreateDateUtc { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class InboxInvoiceList {
        public InboxInvoiceListItem[] Items { get; set; }
        public int TotalPages { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class InboxInvoiceListResponse : Response {
        public InboxInvoiceList Value { get; set; }
    }
    /// <summary>The UBL Invoice is carried whole: its elements and attributes are kept as read and written back unchanged.</summary>
    [XmlType(Namespace="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2")]
    public partial class InvoiceType {
        /// <summary>
        /// InvoiceType declares no other members, so every child element of the Invoice lands in
        /// Any. Its content is not checked against the UBL schema here, and Any is null for an
        /// Invoice with no child elements.
        /// </summary>
        [XmlAnyElement] public XmlElement[] Any { get; set; }
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class CustomerInfo {
        public string Alias { get; set; }
    }
    /// <summary>
    /// With a single member, Scenario always goes out as Automated.
    /// </summary>
    [XmlType(Namespace="http://tempuri.org/")]
    public enum InvoiceScenarioChoosen { Automated }
    /// <summary>
    /// An unset DeliveryType goes out as Electronic, the zero value.
    /// </summary>
    [XmlType(Namespace="http://tempuri.org/")]
    public enum InvoiceDeliveryType { Electronic, Manuel }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class CarrierInformation {
        public string Name { get; set; }
        public string TaxId { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class ShipmentInformation {
        public string Date { get; set; }
        public CarrierInformation Carrier { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class InternetSalesInformation {
        public string PaymentDate { get; set; }
        public string PaymentMethod { get; set; }
        public string PaymentCode { get; set; }
        public string WebSite { get; set; }
        public ShipmentInformation Shipment { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class EArchiveInvoiceInformation {
        public InvoiceDeliveryType DeliveryType { get; set; }
        public InternetSalesInformation InternetSalesInfo { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class InvoiceInfo {
        public InvoiceType Invoice { get; set; }
        public CustomerInfo TargetCustomer { get; set; }
        public InvoiceScenarioChoosen Scenario { get; set; }
        public string LocalDocumentId { get; set; }
        public EArchiveInvoiceInformation EArchiveInvoiceInfo { get; set; }
    }
    public partial class IntegrationClient : ClientBase<IIntegration> {
        public IntegrationClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }
        public FlagResponse IsEInvoiceUser(string vknTckn, string @alias) { return Channel.IsEInvoiceUser(vknTckn, @alias); }
        public UserAliassesResponse GetUserAliasses(string vknTckn) { return Channel.GetUserAliasses(vknTckn); }
        public InboxInvoiceListResponse GetInboxInvoiceList(InboxInvoiceListQueryModel query) { return Channel.GetInboxInvoiceList(query); }
        public InvoiceDataResponse GetInboxInvoiceData(string invoiceId) { return Channel.GetInboxInvoiceData(invoiceId); }
        public InvoiceDataResponse GetInboxInvoicePdf(string invoiceId) { return Channel.GetInboxInvoicePdf(invoiceId); }
        public InvoiceDataResponse GetOutboxInvoiceData(string invoiceId) { return Channel.GetOutboxInvoiceData(invoiceId); }
        public InvoiceDataResponse GetOutboxInvoicePdf(string invoiceId) { return Channel.GetOutboxInvoicePdf(invoiceId); }
        /// <summary>
        /// Arrays are passed to the channel as given. Null or empty arrays are not checked here and
        /// reach the service unchanged, and faults surface as exceptions.
        /// </summary>
        public FlagResponse SendDocumentResponse(DocumentResponseInfo[] responses) { return Channel.SendDocumentResponse(responses); }
        public DocumentResponseStatusResponse QueryDocumentResponseStatus(string[] invoiceIds) { return Channel.QueryDocumentResponseStatus(invoiceIds); }
        public InvoiceIdentitiesResponse SendInvoice(InvoiceInfo[] invoices) { return Channel.SendInvoice(invoices); }
        public InvoiceStatusWithLogResponse GetInboxInvoiceStatusWithLogs(string[] invoiceIds) { return Channel.GetInboxInvoiceStatusWithLogs(invoiceIds); }
        public InvoiceStatusWithLogResponse GetOutboxInvoiceStatusWithLogs(string[] invoiceIds) { return Channel.GetOutboxInvoiceStatusWithLogs(invoiceIds); }
    }
    // Types of the operations ElectronicBridge does not call, named by the service contract.
    public partial class AmountType { }
    public partial class BinaryObjectType { }
    public partial class BinaryRequestData { }
    public partial class ByteArrayResponse { }
    public partial class CloneInvoiceServiceResponse { }
    public partial class CodeType { }
    public partial class DateResponse { }
    public partial class DateType { }
    public partial class EArchiveCancelInvoiceContext { }
    public partial class EntityBase { }
    public partial class EnvelopeResponse { }
    public partial class FileUploadRequest { }
    public partial class IdentifierType { }
    public partial class InboxInvoiceQueryModel { }
    public partial class IndicatorType { }
    public partial class InvoiceGtbInfoResponse { }
    public partial class InvoiceListItemBase { }
    public partial class InvoiceQueryModel { }
    public partial class InvoiceResponse { }
    public partial class InvoiceStatusResponse { }
    public partial class InvoiceViewResponse { }
    public partial class InvoicesDataResponse { }
    public partial class InvoicesResponse { }
    public partial class LogRecordItem { }
    public partial class MeasureType { }
    public partial class NumericType { }
    public partial class OutboxInvoiceListQueryModel { }
    public partial class OutboxInvoiceListResponse { }
    public partial class PagedQueryContext { }
    public partial class QuantityType { }
    public partial class QueueInvoiceNotificationRequest { }
    public partial class ResponseOfWhoAmIInfo { }
    public partial class StringElementResponse { }
    public partial class StringResponse { }
    public partial class SummaryReportResponse { }
    public partial class SystemUserFilterContext { }
    public partial class SystemUsersResponse { }
    public partial class TextType { }
    public partial class TimeType { }
    public partial class XsltViewType { }
}
