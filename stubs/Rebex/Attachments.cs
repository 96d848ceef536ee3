// Stand-in for the Rebex mail library's AlternateView, Attachment, LinkedResource and their collections (Rebex is paid and not served), written on MimeKit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using MimeKit;
using Rebex.Mime;
using Rebex.Mime.Headers;

namespace Rebex.Mail
{
    /// <summary>A body of the message in one format: text/plain or text/html.</summary>
    public class AlternateView
    {
        public AlternateView(string content, string mediaType)
        {
            Content = content ?? string.Empty;
            MediaType = MailPart.MediaType(mediaType, "text/plain");
            if (!MediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("An alternate view must be text/*.", nameof(mediaType));
            }
        }

        public string Content { get; }

        public string MediaType { get; }
    }

    /// <summary>A file attached to the message.</summary>
    public class Attachment
    {
        private byte[] content = new byte[0];

        public Attachment()
        {
        }

        public MimeOptions Options { get; set; }

        public string FileName { get; private set; }

        public string MediaType { get; private set; } = "application/octet-stream";

        /// <summary>Copies the stream (from its start when it can seek); an empty or invalid media type gives application/octet-stream.</summary>
        public void SetContent(Stream content, string fileName, string mediaType)
        {
            this.content = MailPart.ReadAll(content);
            FileName = fileName;
            MediaType = MailPart.MediaType(mediaType, "application/octet-stream");
        }

        public Stream GetContentStream()
        {
            return new MemoryStream(content, false);
        }

        internal byte[] Content
        {
            get { return content; }
        }
    }

    /// <summary>A file the HTML view shows inline, named there as cid:ContentId.Id.</summary>
    public class LinkedResource
    {
        private readonly byte[] content;

        /// <summary>Copies the stream (from its start when it can seek); ContentId starts as a new unique id.</summary>
        public LinkedResource(Stream content, string fileName, string mediaType)
        {
            this.content = MailPart.ReadAll(content);
            FileName = fileName;
            MediaType = MailPart.MediaType(mediaType, "application/octet-stream");
            ContentId = (MessageId)Guid.NewGuid().ToString("N");
        }

        public MessageId ContentId { get; set; }

        public string FileName { get; }

        public string MediaType { get; }

        public Stream GetContentStream()
        {
            return new MemoryStream(content, false);
        }

        internal byte[] Content
        {
            get { return content; }
        }
    }

    /// <summary>The list behind AlternateViews, Resources and Attachments.</summary>
    public abstract class MailPartCollection<T> : IEnumerable<T>
        where T : class
    {
        private readonly List<T> items = new List<T>();

        internal MailPartCollection()
        {
        }

        public int Count
        {
            get { return items.Count; }
        }

        public T this[int index]
        {
            get { return items[index]; }
        }

        public void Add(T item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            items.Add(item);
        }

        public void RemoveAt(int index)
        {
            items.RemoveAt(index);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void Clear()
        {
            items.Clear();
        }
    }

    public class AlternateViewCollection : MailPartCollection<AlternateView>
    {
        internal AlternateViewCollection()
        {
        }
    }

    public class AttachmentCollection : MailPartCollection<Attachment>
    {
        internal AttachmentCollection()
        {
        }
    }

    public class LinkedResourceCollection : MailPartCollection<LinkedResource>
    {
        internal LinkedResourceCollection()
        {
        }
    }

    internal static class MailPart
    {
        internal static byte[] ReadAll(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("content");
            }
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        internal static string MediaType(string mediaType, string fallback)
        {
            return !string.IsNullOrWhiteSpace(mediaType) && ContentType.TryParse(mediaType.Trim(), out ContentType type)
                ? type.MimeType.ToLowerInvariant()
                : fallback;
        }
    }
}
