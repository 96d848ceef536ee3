// Stand-in for the Rebex mail library's MailAddress and MailAddressCollection (Rebex is paid and not served), written on MimeKit.
using System;
using System.Collections;
using System.Collections.Generic;
using MimeKit;

namespace Rebex.Mime.Headers
{
    /// <summary>One mailbox: an address and a display name ("" when it has none).</summary>
    public class MailAddress
    {
        // An address must have a domain; anything MimeKit cannot read as one mailbox throws a ParseException (a FormatException).
        internal static readonly ParserOptions Parser = new ParserOptions { AllowAddressesWithoutDomain = false };

        public MailAddress(string address)
            : this(address, null)
        {
        }

        public MailAddress(string address, string displayName)
        {
            MailboxAddress mailbox = MailboxAddress.Parse(Parser, address ?? string.Empty);
            Address = mailbox.Address;
            DisplayName = string.IsNullOrEmpty(displayName) ? mailbox.Name ?? string.Empty : displayName;
        }

        internal MailAddress(MailboxAddress mailbox)
        {
            Address = mailbox.Address;
            DisplayName = mailbox.Name ?? string.Empty;
        }

        public string Address { get; }

        public string DisplayName { get; }

        internal MailboxAddress ToMailbox()
        {
            return new MailboxAddress(DisplayName, Address);
        }

        /// <summary>The RFC 5322 form: <c>"Name" &lt;address&gt;</c>, or the bare address.</summary>
        public override string ToString()
        {
            return ToMailbox().ToString();
        }
    }

    /// <summary>A list of mailboxes, as in From, To and Cc.</summary>
    public class MailAddressCollection : IEnumerable<MailAddress>
    {
        private readonly List<MailAddress> items = new List<MailAddress>();

        /// <summary>Reads a comma or semicolon separated list; null or blank gives an empty collection.</summary>
        public MailAddressCollection(string addresses)
        {
            Add(addresses);
        }

        public int Count
        {
            get { return items.Count; }
        }

        public void Add(MailAddress address)
        {
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }
            items.Add(address);
        }

        /// <summary>Adds every mailbox of a comma or semicolon separated list (groups are flattened); null or blank adds none.</summary>
        public void Add(string addresses)
        {
            if (string.IsNullOrWhiteSpace(addresses))
            {
                return;
            }
            foreach (MailboxAddress mailbox in InternetAddressList.Parse(MailAddress.Parser, SemicolonsToCommas(addresses)).Mailboxes)
            {
                items.Add(new MailAddress(mailbox));
            }
        }

        public IEnumerator<MailAddress> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public static implicit operator MailAddressCollection(MailAddress address)
        {
            if (address == null)
            {
                return null;
            }
            var collection = new MailAddressCollection(null);
            collection.Add(address);
            return collection;
        }

        /// <summary>The RFC 5322 address list: the mailboxes joined by ", ".</summary>
        public override string ToString()
        {
            return string.Join(", ", items);
        }

        // MimeKit separates by commas only: a semicolon outside quotes, comments and angle brackets that does not close a group becomes one
        private static string SemicolonsToCommas(string text)
        {
            var chars = text.ToCharArray();
            bool quoted = false;
            bool group = false;
            int comment = 0;
            int angle = 0;
            for (int i = 0; i < chars.Length; i++)
            {
                char ch = chars[i];
                if (ch == '\\' && (quoted || comment > 0))
                {
                    i++;
                }
                else if (quoted)
                {
                    quoted = ch != '"';
                }
                else if (ch == '"' && comment == 0)
                {
                    quoted = true;
                }
                else if (ch == '(')
                {
                    comment++;
                }
                else if (ch == ')' && comment > 0)
                {
                    comment--;
                }
                else if (comment > 0)
                {
                    continue;
                }
                else if (ch == '<')
                {
                    angle++;
                }
                else if (ch == '>' && angle > 0)
                {
                    angle--;
                }
                else if (ch == ':' && angle == 0)
                {
                    group = true;
                }
                else if (ch == ';' && angle == 0)
                {
                    if (group)
                    {
                        group = false;
                    }
                    else
                    {
                        chars[i] = ',';
                    }
                }
            }
            return new string(chars);
        }

        internal IEnumerable<MailboxAddress> ToMailboxes()
        {
            foreach (MailAddress address in items)
            {
                yield return address.ToMailbox();
            }
        }

        internal static MailAddressCollection FromMime(InternetAddressList list)
        {
            var collection = new MailAddressCollection(null);
            foreach (MailboxAddress mailbox in list.Mailboxes)
            {
                collection.items.Add(new MailAddress(mailbox));
            }
            return collection;
        }
    }
}
