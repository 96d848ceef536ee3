// Stand-in for the Rebex mail library's MailMessage (Rebex is paid and not served), written on MimeKit.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using MimeKit.Utils;
using Rebex.Mime.Headers;

namespace Rebex.Mail
{
    /// <summary>An e-mail message: addresses, subject, headers, bodies, inline resources and attachments.</summary>
    public class MailMessage
    {
        private static readonly string[] BuiltHeaders = { "From", "To", "Cc", "Subject", "MIME-Version" };

        private MailAddressCollection from = new MailAddressCollection(null);
        private MailAddressCollection to = new MailAddressCollection(null);
        private MailAddressCollection cc = new MailAddressCollection(null);

        /// <summary>A new message already has its Message-ID header, so that it can be recorded before the message is sent.</summary>
        public MailMessage()
        {
            Headers.Add("Message-ID", "<" + MimeUtils.GenerateMessageId() + ">");
        }

        public MailAddressCollection From
        {
            get { return from; }
            set { from = value ?? new MailAddressCollection(null); }
        }

        public MailAddressCollection To
        {
            get { return to; }
            set { to = value ?? new MailAddressCollection(null); }
        }

        public MailAddressCollection CC
        {
            get { return cc; }
            set { cc = value ?? new MailAddressCollection(null); }
        }

        public string Subject { get; set; }

        public MimeHeaderCollection Headers { get; } = new MimeHeaderCollection();

        public AlternateViewCollection AlternateViews { get; } = new AlternateViewCollection();

        public LinkedResourceCollection Resources { get; } = new LinkedResourceCollection();

        public AttachmentCollection Attachments { get; } = new AttachmentCollection();

        /// <summary>Builds the MIME message: headers From, To, Cc, Subject, the other headers, Date (now unless set), Message-ID;
        /// body multipart/mixed(multipart/alternative(text, multipart/related(html, resources)), attachments), each level only when needed.</summary>
        public MimeMessage ToMimeMessage()
        {
            var message = new MimeMessage();
            message.Headers.Clear();
            message.From.AddRange(From.ToMailboxes());
            message.To.AddRange(To.ToMailboxes());
            message.Cc.AddRange(CC.ToMailboxes());
            message.Subject = Subject ?? string.Empty;
            foreach (MimeHeader header in Headers.Items.Where(h => !IsBuiltHeader(h.Name) && !IsDateOrId(h.Name)))
            {
                message.Headers.Add(header.Name, header.Raw);
            }
            message.Headers.Add("Date", Headers["Date"]?.Raw ?? DateUtils.FormatDate(DateTimeOffset.Now));
            message.Headers.Add("Message-ID", Headers["Message-ID"]?.Raw ?? "<" + MimeUtils.GenerateMessageId() + ">");
            message.Body = BuildBody();
            message.Prepare(EncodingConstraint.SevenBit);
            return message;
        }

        /// <summary>Writes the whole message as MIME with CRLF line ends.</summary>
        public void Save(Stream output)
        {
            var options = FormatOptions.Default.Clone();
            options.NewLineFormat = NewLineFormat.Dos;
            ToMimeMessage().WriteTo(options, output);
        }

        /// <summary>Reads a MIME message into this one, replacing everything: the first non-attachment text/plain and text/html
        /// parts become alternate views, parts with a Content-ID that are not attachments become resources, all else attachments.</summary>
        public void Load(Stream input)
        {
            MimeMessage message = MimeMessage.Load(input);
            From = MailAddressCollection.FromMime(message.From);
            To = MailAddressCollection.FromMime(message.To);
            CC = MailAddressCollection.FromMime(message.Cc);
            Subject = message.Subject;
            Headers.Clear();
            foreach (Header header in message.Headers.Where(h => !IsBuiltHeader(h.Field)))
            {
                Headers.Add(header.Field, Regex.Replace(Encoding.UTF8.GetString(header.RawValue), "\r?\n(?=[ \t])", string.Empty).Trim());
            }
            AlternateViews.Clear();
            Resources.Clear();
            Attachments.Clear();
            if (message.Body != null)
            {
                Read(message.Body);
            }
        }

        private static bool IsBuiltHeader(string name)
        {
            return BuiltHeaders.Contains(name, StringComparer.OrdinalIgnoreCase)
                || name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsDateOrId(string name)
        {
            return name.Equals("Date", StringComparison.OrdinalIgnoreCase) || name.Equals("Message-ID", StringComparison.OrdinalIgnoreCase);
        }

        private MimeEntity BuildBody()
        {
            MimeEntity html = null;
            var views = new Multipart("alternative");
            foreach (AlternateView view in AlternateViews)
            {
                var part = new TextPart(view.MediaType.Substring(5));
                part.SetText(Encoding.UTF8, view.Content);
                views.Add(part);
                if (view.MediaType == "text/html" && html == null)
                {
                    html = part;
                }
            }
            MimeEntity body = Single(views);
            if (Resources.Count > 0)
            {
                // the resources go beside the HTML view, or beside the whole body when there is none
                var related = new MultipartRelated();
                related.Add(html ?? body ?? new TextPart("plain") { Text = string.Empty });
                foreach (LinkedResource resource in Resources)
                {
                    MimePart part = FilePart(resource.Content, resource.FileName, resource.MediaType, ContentDisposition.Inline, false);
                    part.ContentId = resource.ContentId?.Id ?? MimeUtils.GenerateMessageId();
                    related.Add(part);
                }
                if (html != null && body != html)
                {
                    views[views.IndexOf(html)] = related;
                }
                else
                {
                    body = related;
                }
            }
            if (Attachments.Count == 0)
            {
                return body ?? new TextPart("plain") { Text = string.Empty };
            }
            var mixed = new Multipart("mixed");
            if (body != null)
            {
                mixed.Add(body);
            }
            foreach (Attachment attachment in Attachments)
            {
                bool rfc2047 = (attachment.Options & Rebex.Mime.MimeOptions.NonStandardNamesInDefaultCharset) != 0;
                mixed.Add(FilePart(attachment.Content, attachment.FileName, attachment.MediaType, ContentDisposition.Attachment, rfc2047));
            }
            return mixed;
        }

        // a multipart of one part is that part; of none, null
        private static MimeEntity Single(Multipart multipart)
        {
            return multipart.Count == 0 ? null : multipart.Count == 1 ? multipart[0] : multipart;
        }

        private static MimePart FilePart(byte[] content, string fileName, string mediaType, string disposition, bool rfc2047)
        {
            var part = new MimePart(ContentType.Parse(mediaType))
            {
                Content = new MimeContent(new MemoryStream(content, false)),
                ContentDisposition = new ContentDisposition(disposition),
                ContentTransferEncoding = ContentEncoding.Base64,
            };
            if (!string.IsNullOrEmpty(fileName))
            {
                part.FileName = fileName;
                if (rfc2047)
                {
                    foreach (Parameter parameter in part.ContentDisposition.Parameters.Concat(part.ContentType.Parameters))
                    {
                        parameter.EncodingMethod = ParameterEncodingMethod.Rfc2047;
                    }
                }
            }
            return part;
        }

        private void Read(MimeEntity entity)
        {
            switch (entity)
            {
                case Multipart multipart:
                    foreach (MimeEntity child in multipart)
                    {
                        Read(child);
                    }
                    break;
                case MessagePart attached:
                    using (var copy = new MemoryStream())
                    {
                        attached.Message.WriteTo(copy);
                        var attachment = new Attachment();
                        string name = attached.ContentDisposition?.FileName ?? attached.ContentType.Name ?? "message.eml";
                        attachment.SetContent(copy, name, attached.ContentType.MimeType);
                        Attachments.Add(attachment);
                    }
                    break;
                case TextPart text when !text.IsAttachment && (text.IsPlain || text.IsHtml)
                        && !AlternateViews.Any(v => v.MediaType == text.ContentType.MimeType.ToLowerInvariant()):
                    // MimeKit hands text out with LF line ends; MIME text has CRLF
                    AlternateViews.Add(new AlternateView(Regex.Replace(text.Text, "\r?\n", "\r\n"), text.ContentType.MimeType));
                    break;
                case MimePart part:
                    using (var content = new MemoryStream())
                    {
                        part.Content?.DecodeTo(content);
                        if (part.ContentId != null && !part.IsAttachment)
                        {
                            Resources.Add(new LinkedResource(content, part.FileName, part.ContentType.MimeType) { ContentId = (MessageId)part.ContentId });
                        }
                        else
                        {
                            var attachment = new Attachment();
                            attachment.SetContent(content, part.FileName, part.ContentType.MimeType);
                            Attachments.Add(attachment);
                        }
                    }
                    break;
            }
        }
    }
}
