/*
 * Maps a sales-invoice XML document onto plain classes that System.Xml.Serialization.XmlSerializer
 * fills on reading and reads on writing. The root SALES_INVOICES holds repeated INVOICE elements.
 * Each INVOICE can nest a DISPATCHES wrapper with one DISPATCH and a TRANSACTIONS wrapper with a
 * list of TRANSACTION lines. The classes hold no logic. The XmlElement, XmlAttribute and XmlText
 * attributes alone fix which tag each property binds to, so renaming a property is harmless, but
 * changing an ElementName changes the XML.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;

namespace BrivoVel.Application.DataTransferLbs;

/// <summary>
/// XmlRoot only names the element when DISPATCH is itself the object being serialized. Nested
/// inside DISPATCHES, the tag comes from that property's XmlElement name.
/// </summary>
[XmlRoot(ElementName = "DISPATCH")]
public class DISPATCH
{
    /// <summary>
    /// Tags match exactly and case-sensitively. An element missing from the input leaves the
    /// property at its default, for example 0 for int and null for string.
    /// </summary>
    [XmlElement(ElementName = "TYPE")]
    public int TYPE { get; set; }
    [XmlElement(ElementName = "NUMBER")]
    public string NUMBER { get; set; }
    [XmlElement(ElementName = "DATE")]
    public string DATE { get; set; }
    /// <summary>
    /// TIME and the other int fields must hold plain integer text, or deserialization throws. When
    /// writing, value-type properties are always emitted, even as 0, while null strings are left
    /// out.
    /// </summary>
    [XmlElement(ElementName = "TIME")]
    public int TIME { get; set; }
    [XmlElement(ElementName = "INVOICE_NUMBER")]
    public string INVOICENUMBER { get; set; }
    [XmlElement(ElementName = "ARP_CODE")]
    public string ARPCODE { get; set; }
    [XmlElement(ElementName = "INVOICED")]
    public int INVOICED { get; set; }
    /// <summary>
    /// Decimal and int elements are parsed with XML's culture-independent number format. So "12.50"
    /// reads as 12.50, while "12,50" fails.
    /// </summary>
    [XmlElement(ElementName = "TOTAL_DISCOUNTS")]
    public decimal TOTALDISCOUNTS { get; set; }
    [XmlElement(ElementName = "TOTAL_DISCOUNTED")]
    public decimal TOTALDISCOUNTED { get; set; }
    [XmlElement(ElementName = "TOTAL_VAT")]
    public decimal TOTALVAT { get; set; }
    [XmlElement(ElementName = "TOTAL_GROSS")]
    public decimal TOTALGROSS { get; set; }
    [XmlElement(ElementName = "TOTAL_NET")]
    public decimal TOTALNET { get; set; }
    [XmlElement(ElementName = "RC_RATE")]
    public int RCRATE { get; set; }
    [XmlElement(ElementName = "RC_NET")]
    public decimal RCNET { get; set; }
    [XmlElement(ElementName = "CREATED_BY")]
    public int CREATEDBY { get; set; }
    [XmlElement(ElementName = "DATE_CREATED")]
    public string DATECREATED { get; set; }
    [XmlElement(ElementName = "HOUR_CREATED")]
    public int HOURCREATED { get; set; }
    [XmlElement(ElementName = "MIN_CREATED")]
    public int MINCREATED { get; set; }
    [XmlElement(ElementName = "SEC_CREATED")]
    public int SECCREATED { get; set; }
    [XmlElement(ElementName = "MODIFIED_BY")]
    public int MODIFIEDBY { get; set; }
    /// <summary>
    /// DATE_MODIFIED is a DateTime, unlike the string DATE fields. Its text must parse as an
    /// xsd:dateTime, or deserialization fails. The string dates pass through unparsed and
    /// unchecked.
    /// </summary>
    [XmlElement(ElementName = "DATE_MODIFIED")]
    public DateTime DATEMODIFIED { get; set; }
    [XmlElement(ElementName = "HOUR_MODIFIED")]
    public int HOURMODIFIED { get; set; }
    [XmlElement(ElementName = "MIN_MODIFIED")]
    public int MINMODIFIED { get; set; }
    [XmlElement(ElementName = "SEC_MODIFIED")]
    public int SECMODIFIED { get; set; }
    /// <summary>
    /// The tag here is SALESMANCODE with no underscore, so input using SALESMAN_CODE would leave
    /// this property null.
    /// </summary>
    [XmlElement(ElementName = "SALESMANCODE")]
    public string SALESMANCODE { get; set; }
    [XmlElement(ElementName = "SHIPPING_AGENT")]
    public int SHIPPINGAGENT { get; set; }
    [XmlElement(ElementName = "DATA_REFERENCE")]
    public int DATAREFERENCE { get; set; }
    [XmlElement(ElementName = "ORIG_NUMBER")]
    public string ORIGNUMBER { get; set; }
    [XmlElement(ElementName = "DEDUCTIONPART1")]
    public int DEDUCTIONPART1 { get; set; }
    [XmlElement(ElementName = "DEDUCTIONPART2")]
    public int DEDUCTIONPART2 { get; set; }
    [XmlElement(ElementName = "AFFECT_RISK")]
    public int AFFECTRISK { get; set; }
    [XmlElement(ElementName = "DISP_STATUS")]
    public int DISPSTATUS { get; set; }
    [XmlElement(ElementName = "SHIP_DATE")]
    public string SHIPDATE { get; set; }
    [XmlElement(ElementName = "SHIP_TIME")]
    public int SHIPTIME { get; set; }
    [XmlElement(ElementName = "DOC_DATE")]
    public string DOCDATE { get; set; }
    [XmlElement(ElementName = "DOC_TIME")]
    public int DOCTIME { get; set; }
    [XmlElement(ElementName = "EDESPATCH")]
    public int EDESPATCH { get; set; }
}

[XmlRoot(ElementName = "DISPATCHES")]
public class DISPATCHES
{
    /// <summary>
    /// A single DISPATCH property, not a list, so each DISPATCHES element is bound to one DISPATCH
    /// object.
    /// </summary>
    [XmlElement(ElementName = "DISPATCH")]
    public DISPATCH DISPATCH { get; set; }
}

/// <summary>
/// One line of an invoice. It is serialized only through the TRANSACTIONS list, so its XmlRoot name
/// matters only if a TRANSACTION is serialized alone.
/// </summary>
[XmlRoot(ElementName = "TRANSACTION")]
public class TRANSACTION
{
    [XmlElement(ElementName = "TYPE")]
    public int TYPE { get; set; }
    [XmlElement(ElementName = "MASTER_CODE")]
    public string MASTERCODE { get; set; }
    [XmlElement(ElementName = "ORDER_REFERENCE")]
    public int ORDERREFERENCE { get; set; }
    [XmlElement(ElementName = "PAYMENT_CODE")]
    public int PAYMENTCODE { get; set; }
    /// <summary>
    /// QUANTITY, PRICE and TOTAL are separate fields, and nothing here derives one from another. A
    /// caller writing lines must supply consistent values itself.
    /// </summary>
    [XmlElement(ElementName = "QUANTITY")]
    public decimal QUANTITY { get; set; }
    [XmlElement(ElementName = "PRICE")]
    public decimal PRICE { get; set; }
    [XmlElement(ElementName = "TOTAL")]
    public decimal TOTAL { get; set; }
    [XmlElement(ElementName = "PC_PRICE")]
    public decimal PCPRICE { get; set; }
    [XmlElement(ElementName = "RC_XRATE")]
    public decimal RCXRATE { get; set; }
    [XmlElement(ElementName = "COST_DISTR")]
    public decimal COSTDISTR { get; set; }
    [XmlElement(ElementName = "DISCOUNT_DISTR")]
    public decimal DISCOUNTDISTR { get; set; }
    [XmlElement(ElementName = "UNIT_CODE")]
    public string UNITCODE { get; set; }
    [XmlElement(ElementName = "UNIT_CONV1")]
    public decimal UNITCONV1 { get; set; }
    [XmlElement(ElementName = "UNIT_CONV2")]
    public decimal UNITCONV2 { get; set; }
    [XmlElement(ElementName = "VAT_RATE")]
    public decimal VATRATE { get; set; }
    [XmlElement(ElementName = "VAT_AMOUNT")]
    public decimal VATAMOUNT { get; set; }
    [XmlElement(ElementName = "VAT_BASE")]
    public decimal VATBASE { get; set; }
    [XmlElement(ElementName = "BILLED")]
    public int BILLED { get; set; }
    [XmlElement(ElementName = "TOTAL_NET")]
    public decimal TOTALNET { get; set; }
    [XmlElement(ElementName = "DATA_REFERENCE")]
    public int DATAREFERENCE { get; set; }
    [XmlElement(ElementName = "DISPATCH_NUMBER")]
    public string DISPATCHNUMBER { get; set; }
    [XmlElement(ElementName = "DIST_ORD_REFERENCE")]
    public int DISTORDREFERENCE { get; set; }
    [XmlElement(ElementName = "MULTI_ADD_TAX")]
    public int MULTIADDTAX { get; set; }
    [XmlElement(ElementName = "EDT_CURR")]
    public int EDTCURR { get; set; }
    [XmlElement(ElementName = "EDT_PRICE")]
    public decimal EDTPRICE { get; set; }
    /// <summary>
    /// Bound to the tag SALEMANCODE, spelled differently from the dispatch's SALESMANCODE and the
    /// invoice's SALESMAN_CODE. Each binding must match the incoming tag exactly.
    /// </summary>
    [XmlElement(ElementName = "SALEMANCODE")]
    public string SALEMANCODE { get; set; }
    [XmlElement(ElementName = "MONTH")]
    public int MONTH { get; set; }
    [XmlElement(ElementName = "YEAR")]
    public int YEAR { get; set; }
    [XmlElement(ElementName = "AFFECT_RISK")]
    public int AFFECTRISK { get; set; }
    [XmlElement(ElementName = "UNIT_GLOBAL_CODE")]
    public string UNITGLOBALCODE { get; set; }
    [XmlElement(ElementName = "EDTCURR_GLOBAL_CODE")]
    public string EDTCURRGLOBALCODE { get; set; }
    [XmlElement(ElementName = "MASTER_DEF")]
    public string MASTERDEF { get; set; }
    [XmlElement(ElementName = "BARCODE")]
    public string BARCODE { get; set; }
    [XmlElement(ElementName = "FOREIGN_TRADE_TYPE")]
    public int FOREIGNTRADETYPE { get; set; }
    [XmlElement(ElementName = "DISTRIBUTION_TYPE_WHS")]
    public int DISTRIBUTIONTYPEWHS { get; set; }
    [XmlElement(ElementName = "DISTRIBUTION_TYPE_FNO")]
    public int DISTRIBUTIONTYPEFNO { get; set; }
    [XmlElement(ElementName = "DISCOUNT_RATE")]
    public decimal DISCOUNTRATE { get; set; }
    [XmlElement(ElementName = "BASE_AMOUNT")]
    public decimal BASEAMOUNT { get; set; }
    /// <summary>
    /// Typed as object, so the serializer picks the XML form at run time from the value's actual
    /// type. A null value writes no element.
    /// </summary>
    [XmlElement(ElementName = "ORGLOGOID")]
    public object ORGLOGOID { get; set; }
    [XmlElement(ElementName = "PARENTLNREF")]
    public int PARENTLNREF { get; set; }
}

[XmlRoot(ElementName = "TRANSACTIONS")]
public class TRANSACTIONS
{
    /// <summary>
    /// XmlElement on a list makes each item a direct TRANSACTION child of TRANSACTIONS, with no
    /// extra wrapper. Three TRANSACTION children deserialize to a list of Count 3. If TRANSACTIONS
    /// is absent, the INVOICE property stays null.
    /// </summary>
    [XmlElement(ElementName = "TRANSACTION")]
    public List<TRANSACTION> TRANSACTION { get; set; }
}

/// <summary>
/// Unlike DISPATCH and TRANSACTION, the invoice totals are double rather than decimal. Values that
/// pass between them go through binary floating point.
/// </summary>
[XmlRoot(ElementName = "INVOICE")]
public class INVOICE
{
    [XmlElement(ElementName = "TYPE")]
    public int TYPE { get; set; }
    [XmlElement(ElementName = "NUMBER")]
    public string NUMBER { get; set; }
    [XmlElement(ElementName = "DATE")]
    public string DATE { get; set; }
    [XmlElement(ElementName = "TIME")]
    public int TIME { get; set; }
    [XmlElement(ElementName = "ARP_CODE")]
    public string ARPCODE { get; set; }
    [XmlElement(ElementName = "POST_FLAGS")]
    public int POSTFLAGS { get; set; }
    [XmlElement(ElementName = "VAT_RATE")]
    public int VATRATE { get; set; }
    [XmlElement(ElementName = "TOTAL_DISCOUNTS")]
    public double TOTALDISCOUNTS { get; set; }
    [XmlElement(ElementName = "TOTAL_DISCOUNTED")]
    public double TOTALDISCOUNTED { get; set; }
    [XmlElement(ElementName = "TOTAL_VAT")]
    public double TOTALVAT { get; set; }
    [XmlElement(ElementName = "TOTAL_GROSS")]
    public double TOTALGROSS { get; set; }
    [XmlElement(ElementName = "TOTAL_NET")]
    public double TOTALNET { get; set; }
    [XmlElement(ElementName = "TC_NET")]
    public double TCNET { get; set; }
    /// <summary>
    /// RC_XRATE is an int here but a decimal on TRANSACTION. Input like "1.5" parses for a line but
    /// throws for an invoice.
    /// </summary>
    [XmlElement(ElementName = "RC_XRATE")]
    public int RCXRATE { get; set; }
    [XmlElement(ElementName = "RC_NET")]
    public double RCNET { get; set; }
    [XmlElement(ElementName = "PRINT_COUNTER")]
    public int PRINTCOUNTER { get; set; }
    [XmlElement(ElementName = "CREATED_BY")]
    public int CREATEDBY { get; set; }
    [XmlElement(ElementName = "DATE_CREATED")]
    public string DATECREATED { get; set; }
    [XmlElement(ElementName = "HOUR_CREATED")]
    public int HOURCREATED { get; set; }
    [XmlElement(ElementName = "MIN_CREATED")]
    public int MINCREATED { get; set; }
    [XmlElement(ElementName = "SEC_CREATED")]
    public int SECCREATED { get; set; }
    [XmlElement(ElementName = "MODIFIED_BY")]
    public int MODIFIEDBY { get; set; }
    /// <summary>
    /// As on DISPATCH, DATE_MODIFIED must be valid xsd:dateTime text, while DATE_CREATED and
    /// DOC_DATE stay raw strings.
    /// </summary>
    [XmlElement(ElementName = "DATE_MODIFIED")]
    public DateTime DATEMODIFIED { get; set; }
    [XmlElement(ElementName = "HOUR_MODIFIED")]
    public int HOURMODIFIED { get; set; }
    [XmlElement(ElementName = "MIN_MODIFIED")]
    public int MINMODIFIED { get; set; }
    [XmlElement(ElementName = "SEC_MODIFIED")]
    public int SECMODIFIED { get; set; }
    [XmlElement(ElementName = "SALESMAN_CODE")]
    public string SALESMANCODE { get; set; }
    [XmlElement(ElementName = "SHIPPING_AGENT")]
    public int SHIPPINGAGENT { get; set; }
    [XmlElement(ElementName = "DATA_REFERENCE")]
    public int DATAREFERENCE { get; set; }
    /// <summary>
    /// Optional nested dispatch block. It is omitted on writing when null and stays null when the
    /// element is absent on reading.
    /// </summary>
    [XmlElement(ElementName = "DISPATCHES")]
    public DISPATCHES DISPATCHES { get; set; }
    /// <summary>
    /// Nested line items are read through the TRANSACTIONS wrapper, so callers reach a line via
    /// TRANSACTIONS.TRANSACTION. They must check both levels for null.
    /// </summary>
    [XmlElement(ElementName = "TRANSACTIONS")]
    public TRANSACTIONS TRANSACTIONS { get; set; }
    [XmlElement(ElementName = "DEDUCTIONPART1")]
    public int DEDUCTIONPART1 { get; set; }
    [XmlElement(ElementName = "DEDUCTIONPART2")]
    public int DEDUCTIONPART2 { get; set; }
    [XmlElement(ElementName = "DATA_LINK_REFERENCE")]
    public int DATALINKREFERENCE { get; set; }
    [XmlElement(ElementName = "AFFECT_RISK")]
    public int AFFECTRISK { get; set; }
    [XmlElement(ElementName = "DOC_DATE")]
    public string DOCDATE { get; set; }
    [XmlElement(ElementName = "PROFILE_ID")]
    public int PROFILEID { get; set; }
    [XmlElement(ElementName = "ESTATUS")]
    public int ESTATUS { get; set; }
    [XmlElement(ElementName = "EDESCRIPTION")]
    public string EDESCRIPTION { get; set; }
    [XmlElement(ElementName = "EDURATION_TYPE")]
    public int EDURATIONTYPE { get; set; }
    [XmlElement(ElementName = "TOTAL_NET_STR")]
    public string TOTALNETSTR { get; set; }
    [XmlElement(ElementName = "EXIMVAT")]
    public int EXIMVAT { get; set; }
    [XmlElement(ElementName = "EARCHIVEDETR_INTPAYMENTTYPE")]
    public int EARCHIVEDETRINTPAYMENTTYPE { get; set; }
    /// <summary>
    /// Written as an attribute on the INVOICE start tag, such as DBOP="INS", rather than as a child
    /// element. A null value omits the attribute.
    /// </summary>
    [XmlAttribute(AttributeName = "DBOP")]
    public string DBOP { get; set; }
    /// <summary>
    /// Collects any loose text that appears directly inside INVOICE between its child elements,
    /// instead of dropping it.
    /// </summary>
    [XmlText]
    public string Text { get; set; }
}

[XmlRoot(ElementName = "SALES_INVOICES")]
public class SALESINVOICES
{
    /// <summary>
    /// Repeated INVOICE elements sit directly under SALES_INVOICES. Two INVOICE children yield a
    /// list of Count 2, and a null list writes an empty root.
    /// </summary>
    [XmlElement(ElementName = "INVOICE")]
    public List<INVOICE> INVOICE { get; set; }
}
