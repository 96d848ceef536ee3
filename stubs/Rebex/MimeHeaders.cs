// Stand-in for the Rebex mail library's MimeOptions, MimeHeader, MimeHeaderCollection and MessageId (Rebex is paid and not served), written on MimeKit.
using System;
using System.Collections.Generic;

namespace Rebex.Mime
{
    /// <summary>How an attachment is written. NonStandardNamesInDefaultCharset writes a non-ASCII file name as an RFC 2047
    /// encoded word (as common mail clients read it) instead of RFC 2231; CreateMimeMultiparts changes nothing here.</summary>
    [Flags]
    public enum MimeOptions
    {
        CreateMimeMultiparts = 1,
        NonStandardNamesInDefaultCharset = 2,
    }
}

namespace Rebex.Mime.Headers
{
    /// <summary>One header of a message.</summary>
    public class MimeHeader
    {
        internal MimeHeader(string name, string raw)
        {
            Name = name;
            Raw = raw;
        }

        internal string Name { get; }

        /// <summary>The value as written in the message (unfolded), or as given to Add.</summary>
        public string Raw { get; }
    }

    /// <summary>The headers of a message other than From, To, Cc, Subject, MIME-Version and Content-*.</summary>
    public class MimeHeaderCollection
    {
        private readonly List<MimeHeader> items = new List<MimeHeader>();

        internal MimeHeaderCollection()
        {
        }

        public void Add(string name, string value)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("A header needs a name.", nameof(name));
            }
            items.Add(new MimeHeader(name.Trim(), value ?? string.Empty));
        }

        /// <summary>The first header of that name (case-insensitive), or null.</summary>
        public MimeHeader this[string name]
        {
            get { return items.Find(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        internal IEnumerable<MimeHeader> Items
        {
            get { return items; }
        }

        internal void Clear()
        {
            items.Clear();
        }
    }

    /// <summary>A message or content identifier; Id is without the angle brackets.</summary>
    public class MessageId
    {
        private MessageId(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public static explicit operator MessageId(string id)
        {
            return id == null ? null : new MessageId(id.Trim().TrimStart('<').TrimEnd('>'));
        }

        public override string ToString()
        {
            return "<" + Id + ">";
        }
    }
}
