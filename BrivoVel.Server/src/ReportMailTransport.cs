/*
 * Builds and sends report e-mails over SMTP. Send, SendText and SendAttachments each build a
 * MailMessage, through CreateMessage, CreateAttachmentMessage or inline for plain text. Each then
 * passes it to Deliver, which opens a new SmtpClient for every message. Every body gets a plain
 * part plus an HTML alternate view from AllevikMailTemplate, and both receive the host chosen by
 * Origin. Bcc addresses from the settings go through Parse, so a malformed Bcc setting makes the
 * send throw ArgumentException before any connection is opened.
 */
using System.Net;
using System.Net.Mail;
using System.Text;

namespace BrivoVel.Server;

    internal sealed class ReportSmtpSettings
    {
        internal required string Host { get; init; }
        internal required int Port { get; init; }
        internal bool Ssl { get; init; }
        internal required string From { get; init; }
        internal string User { get; init; } = "";
        internal string Password { get; init; } = "";
        internal string Bcc { get; init; } = "";
        internal bool DefaultCredentials { get; init; }
        /// <summary>
        /// Overridden so that logging or formatting the settings object prints a fixed text instead
        /// of Host, User or Password.
        /// </summary>
        public override string ToString() => "ERP report SMTP settings (credentials hidden)";
    }

    internal sealed record ReportMailAttachment(string Name, byte[] Content, string Format);
    internal interface IReportMailTransport
    {
        Task Send(ReportSmtpSettings settings, string[] recipients, string subject, string body, byte[] content, string format, CancellationToken ct);
        /// <summary>
        /// The default body throws NotSupportedException, so an implementer that does not override
        /// this member rejects multi-document mail; ReportMailTransport overrides it.
        /// </summary>
        Task SendAttachments(ReportSmtpSettings settings, string[] recipients, string subject, string body, IReadOnlyList<ReportMailAttachment> attachments, CancellationToken ct)
            => throw new NotSupportedException("E-posta taşıyıcısı çoklu belge ekini desteklemiyor.");
    }
    internal sealed class ReportMailTransport : IReportMailTransport
    {
        /// <summary>
        /// Both dependencies are optional; when neither yields a host, Origin falls back to the
        /// domain of the sender address.
        /// </summary>
        private readonly Microsoft.Extensions.Configuration.IConfiguration? _configuration;
        private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor? _httpContext;

        public ReportMailTransport(Microsoft.Extensions.Configuration.IConfiguration? configuration = null, Microsoft.AspNetCore.Http.IHttpContextAccessor? httpContext = null)
        {
            _configuration = configuration;
            _httpContext = httpContext;
        }
        /// <summary>
        /// Sends to a single recipient with no attachment; the recipient string is added directly
        /// and not run through Parse, while Bcc still is.
        /// </summary>
        internal async Task SendText(ReportSmtpSettings settings, string recipient, string subject, string body, CancellationToken ct)
        {
            var (origin,https) = Origin(settings.From);
            using var message = new MailMessage
            {
                From = new MailAddress(settings.From),
                Subject = subject,
                SubjectEncoding = Encoding.UTF8,
                BodyEncoding = Encoding.UTF8,
                Body = AllevikMailTemplate.Plain(subject, body, origin, https)
            }; message.To.Add(recipient);
            if (!string.IsNullOrWhiteSpace(settings.Bcc)) foreach (var address in Parse(settings.Bcc)) message.Bcc.Add(address);
            message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(
                AllevikMailTemplate.Render(subject, body, origin, https), Encoding.UTF8, "text/html"));
            await Deliver(settings, message, ct);
        }
        public async Task Send(ReportSmtpSettings settings, string[] recipients, string subject, string body, byte[] content, string format, CancellationToken ct)
        {
            // The message and the attachment streams it holds are disposed after Deliver completes
            // or throws.
            using var message = CreateMessage(settings, recipients, subject, body, content, format);
            await Deliver(settings, message, ct);
        }

        public async Task SendAttachments(ReportSmtpSettings settings, string[] recipients, string subject, string body, IReadOnlyList<ReportMailAttachment> attachments, CancellationToken ct)
        {
            using var message = CreateAttachmentMessage(settings, recipients, subject, body, attachments);
            await Deliver(settings, message, ct);
        }

        internal MailMessage CreateAttachmentMessage(ReportSmtpSettings settings, string[] recipients, string subject, string body, IReadOnlyList<ReportMailAttachment> attachments)
        {
            // Accepts 1 to 20 attachments totalling at most 100,000,000 bytes (summed as long so
            // large arrays cannot overflow int), formats pdf, xml or xlsx only, and names that are
            // non-blank, at most 250 characters and free of line breaks and slashes.
            if (attachments.Count is < 1 or > 20 || attachments.Sum(a => (long)a.Content.Length) > 100_000_000 || attachments.Any(a => a.Format is not ("pdf" or "xml" or "xlsx") || string.IsNullOrWhiteSpace(a.Name) || a.Name.Length > 250 || a.Name.Any(c => c is '\n' or '\r' or '/' or '\\')))
                throw new ArgumentException("E-posta ekleri geçersiz.");
            // Reuses CreateMessage for sender, recipients, Bcc and bodies; with empty content and
            // pdf it also adds a zero-byte Rapor.pdf attachment, which the next two lines dispose
            // and remove.
            var message = CreateMessage(settings, recipients, subject, body, [], "pdf");
            foreach (Attachment existing in message.Attachments) existing.Dispose();
            message.Attachments.Clear();
            // If adding an attachment throws, the partly built message is disposed before
            // rethrowing; on success the caller owns the message and must dispose it.
            try { foreach (var item in attachments) message.Attachments.Add(new(new MemoryStream(item.Content), item.Name, item.Format == "pdf" ? "application/pdf" : item.Format == "xml" ? "application/xml" : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")); return message; }
            catch { message.Dispose(); throw; }
        }

        private static async Task Deliver(ReportSmtpSettings settings, MailMessage message, CancellationToken ct)
        {
            // With DefaultCredentials set the process identity is used; otherwise User and
            // Password are sent even when they are empty strings.
            using var client = new SmtpClient(settings.Host, settings.Port) { EnableSsl = settings.Ssl, UseDefaultCredentials = settings.DefaultCredentials };
            if (!settings.DefaultCredentials) client.Credentials = new NetworkCredential(settings.User, settings.Password);
            // The linked source cancels on the caller's token or after 90 seconds, whichever comes
            // first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(90));
            await client.SendMailAsync(message, timeout.Token);
        }

        internal MailMessage CreateMessage(ReportSmtpSettings settings, string[] recipients, string subject, string body, byte[] content, string format)
        {
            // For html the content bytes are decoded as UTF-8 and become the body text, and
            // nothing is attached. For pdf, xlsx and xls the body argument is used and content is
            // attached as Rapor.<format>. Example: format xls attaches Rapor.xls as
            // application/vnd.ms-excel.
            if (format is not ("pdf" or "html" or "xlsx" or "xls")) throw new ArgumentException("E-posta ek türü geçersiz.");
            var (origin,https) = Origin(settings.From); var message = new MailMessage { From = new MailAddress(settings.From), Subject = subject, SubjectEncoding = Encoding.UTF8, BodyEncoding = Encoding.UTF8 };
            foreach (var recipient in recipients) message.To.Add(recipient);
            if (!string.IsNullOrWhiteSpace(settings.Bcc)) foreach (var address in Parse(settings.Bcc)) message.Bcc.Add(address);
            var html = format == "html"; var text = html ? Encoding.UTF8.GetString(content) : body;
            message.Body = AllevikMailTemplate.Plain(subject, text, origin, https, html);
            message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(
                AllevikMailTemplate.Render(subject, text, origin, https, html ? null : "Rapor." + format, html),
                Encoding.UTF8, "text/html"));
            if (format != "html")
                message.Attachments.Add(new(new MemoryStream(content), "Rapor." + format,
                    format == "pdf" ? "application/pdf" : format == "xlsx" ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" : "application/vnd.ms-excel"));
            return message;
        }

        /// <summary>
        /// A non-blank Platform:PublicUrl wins and yields its IDN host with the flag true; next
        /// comes the current request host, also true; last, the sender's domain with false. A
        /// configured value that is not an absolute http or https URL, or that carries user info,
        /// throws ArgumentException.
        /// </summary>
        internal (string Origin,bool Https) Origin(string sender)
        {
            var configured = _configuration?["Platform:PublicUrl"];
            if (!string.IsNullOrWhiteSpace(configured))
            {
                if (!Uri.TryCreate(configured, UriKind.Absolute, out var uri) || uri.Scheme is not ("http"or"https") || !string.IsNullOrEmpty(uri.UserInfo)) throw new ArgumentException("Platform:PublicUrl geçerli bir HTTP/HTTPS adresi olmalıdır.");
                return (uri.IdnHost, true);
            }
            var host = _httpContext?.HttpContext?.Request.Host.Host;
            if (!string.IsNullOrWhiteSpace(host)) return (host, true);
            return (new MailAddress(sender).Host, false);
        }

        internal static string[] Parse(string recipients)
        {
            // Whole-input checks run first: blank input, more than 4000 characters or any line
            // break throws.
            if (string.IsNullOrWhiteSpace(recipients) || recipients.Length > 4000 || recipients.Any(c => c is '\n' or '\r')) throw new ArgumentException("Geçerli e-posta alıcıları girin.");
            try
            {
                var list = recipients.Replace(';', ',').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(a => new MailAddress(a).Address).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // The limit counts addresses after de-duplication; this ArgumentException is not
                // caught by the FormatException handler and reaches the caller unchanged.
                if (list.Length is < 1 or > 20) throw new ArgumentException("1–20 e-posta alıcısı girin.");
                return list;
            }
            catch (FormatException) { throw new ArgumentException("E-posta adreslerinden biri geçersiz."); }
        }
    }
