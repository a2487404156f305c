using System;

namespace BrivoVel.Server {

	/// <summary>
	/// An edit to apply to an element's attributes in a layout
	/// </summary>
	/// <param name="Id">The ID of the element being edited</param>
	/// <param name="Text">The text to apply to the element</param>
	/// <param name="X">The new coordinate from the left of the page</param>
	/// <param name="Y">The new coordinate from the top of the page</param>
	/// <param name="Width">The new width for the element</param>
	/// <param name="Height">The new height for the element</param>
	/// <param name="Font">The new font family name</param>
	internal sealed record OutgoingLayoutEdit(
		string Id,
		string Text,
		decimal X,
		decimal Y,
		decimal Width,
		decimal Height,
		string Font
	);

	/// <summary>
	/// An edited version of a layout
	/// </summary>
	/// <param name="Version">The version of the layout being edited</param>
	/// <param name="Items">The edits to the attribute values</param>
	internal sealed record OutgoingLayoutInput(
		string Version,
		OutgoingLayoutEdit[] Items
	);

	/// <summary>
	/// The options for generating a preview of a layout
	/// </summary>
	/// <param name="Document">The document to generate a preview of</param>
	/// <param name="Layout">The edited layout to generate a preview of</param>
	internal sealed record OutgoingLayoutPreviewInput(
		OutgoingDocumentInput Document,
		OutgoingLayoutInput Layout
	);

	/// <summary>
	/// The options for an output action on a document
	/// </summary>
	/// <param name="Document">The document to act on</param>
	/// <param name="Action">The action to take on the document</param>
	internal sealed record OutgoingOutputInput(
		OutgoingDocumentInput Document,
		string Action
	);

	/// <summary>
	/// The options to complete an output action on a document
	/// </summary>
	/// <param name="Token"> The GUID associated with the action</param>
	internal sealed record OutgoingOutputCompleteInput(
		Guid Token
	);

	/// <summary>
	/// The options for an outgoing document
	/// </summary>
	/// <param name="NumberOnSend">Indicates whether the document should be given an idAR number on send</param>
	/// <param name="TaxpayerCheck">Indicates whether a taxpayer check should be performed on the document</param>
	/// <param name="Barcode">Indicates whether a barcode should be included with the send for the document</param>
	/// <param name="Attachments">Indicates whether attachments should be included with the send for the document</param>
	/// <param name="LotCertificate">Indicates whether lot certificates should be included with the send for the document</param>
	/// <param name="CustomXslt">Indicates whether a custom XSLT should be used to transform the document output</param>
	/// <param name="Copies">Indicates the number of copies to include with the output</param>
	internal sealed record OutgoingOptions(
		bool NumberOnSend = false,
		bool TaxpayerCheck = true,
		bool Barcode = false,
		bool Attachments = true,
		bool LotCertificate = false,
		string CustomXslt = null,
		int Copies = 1
	);

	/// <summary>
	/// An outgoing document to process
	/// </summary>
	/// <param name="Id">The ID of the document to load</param>
	/// <param name="Asset">Indicates whether the document should be loaded from the Assets table</param>
	/// <param name="Version">The version of the document to load from installed data</param>
	/// <param name="Options">Settings that should be applied to the document</param>
	internal sealed record OutgoingDocumentInput(
		int Id,
		bool Asset = false,
		string Version = "",
		OutgoingOptions Options = null
	);
}
