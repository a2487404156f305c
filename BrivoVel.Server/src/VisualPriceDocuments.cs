/*
 * Checks uploaded price-list documents and turns stored ones into responses a browser can show.
 * Validate runs at upload time: it bounds the size, allows only certain extensions, then confirms
 * a PDF header or that ImageMagick can decode the image, and returns the bytes with a kind label.
 * Preview runs when a file is served: it passes PDFs and most images through unchanged and
 * re-encodes only TIFF to PNG.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record VisualPriceDocument(byte[] Bytes, string Extension, string Kind);

internal static class VisualPriceDocumentFormat
{
	internal const int MaxBytes = 20 * 1024 * 1024;
	/// <summary>
	/// The body limit is 20,971,520 bytes of document plus 65,536 bytes of room for multipart
	/// boundaries and the other form fields, giving 21,037,056.
	/// </summary>
	internal const int MaxRequestBytes = MaxBytes + 65_536;
	internal static VisualPriceDocument Validate(byte[] bytes, string filename)
	{
		if (bytes.Length == 0)
			throw new CardRuleException("Belge boş.", 400);
		if (bytes.Length > MaxBytes)
			throw new CardRuleException("Belge 20 MB sınırını aşıyor.", 400);
		string extension = Path.GetExtension(filename).ToLowerInvariant();
		if (extension is not (".pdf" or ".png" or ".jpg" or ".bmp" or ".gif" or ".tif" or ".jpeg" or ".tiff"))
			throw new CardRuleException("PDF veya resim (PNG, JPG, BMP, GIF, TIFF) seçin.", 400);
		if (extension is ".pdf")
		{
			if (!IsPdf(bytes))
				throw new CardRuleException("Geçerli bir PDF seçin.", 400);
			return new(bytes, extension, "PDF");
		}
		// The image is decoded only to prove it is readable; the decoded result is discarded and
		// the original bytes are kept.
		ReadImage(bytes, false);
		return new(bytes, extension, "Resim");
	}
	internal static (byte[] Bytes, string ContentType) Preview(byte[] bytes, string extension)
	{
		if (string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase) && IsPdf(bytes))
			return (bytes, "application/pdf");
		return ReadImage(bytes, true);
	}
	private static bool IsPdf(byte[] bytes) =>
		bytes.Length >= 5 && bytes.AsSpan().StartsWith("%PDF"u8);
	private static (ImageMagick.MagickFormat Format, string Mime) Identify(ReadOnlySpan<byte> bytes) =>
		ErpRasterImage.Identify(bytes);
	private static (byte[] Bytes, string ContentType) ReadImage(byte[] bytes, bool preview)
	{
		(ImageMagick.MagickFormat format, string mime) = Identify(bytes);
		try
		{
			using ImageMagick.MagickImage image = ErpRasterImage.Open(bytes);
			if (preview && format == ImageMagick.MagickFormat.Tiff)
				return (image.ToByteArray(ImageMagick.MagickFormat.Png), mime);
			return (bytes, mime);
		}
		catch (ImageMagick.MagickException)
		{
			throw new CardRuleException("Resim dosyası okunamadı.", 400);
		}
	}
}
