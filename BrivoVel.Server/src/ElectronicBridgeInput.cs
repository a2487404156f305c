/*
 * Immutable record that carries the endpoints, credentials and document fields for an ERP
 * electronic transport operation. Every parameter after the first six has a default: empty text,
 * false, or "XML".
 */
namespace BrivoVel.Server;
            internal sealed record ElectronicBridgeInput(
                string Provider, string Operation, string Endpoint, string InvoiceEndpoint, string Username, string Password,
                string Uuid="", string Number="", string Date="", string Format="XML", string Response="", string Explanation="", string Content="", string Hash="",
                string Sender="", string Receiver="", string SenderTaxId="", string ReceiverTaxId="", bool Archive=false, string DeliveryType="", string InternetInfo="")
            {
                /// <summary>
                /// A fixed text replaces the generated record ToString, so printing or logging the
                /// record never shows the password or the document content.
                /// </summary>
                public override string ToString()=>"ERP electronic transport input (credentials and document content hidden)";
            }
