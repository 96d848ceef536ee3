/*
 * Wraps a caller-supplied stream, together with a name, a GUID and an optional document id, as an
 * IAttachment, and turns it into a Rebex LinkedResource whose Content-ID is that GUID. This lets a
 * mail body refer to the resource by its GUID. The stream is handed over as is, neither copied nor
 * disposed here.
 */
using Mimerex.API.Common.Model;
using Rebex.Mail;
using Rebex.Mime.Headers;
using System;
using System.IO;

namespace Mimerex.Helpdesk
{
    public class LinkedResourceAttachment : IAttachment
    {
        private string name;
        private Guid uniqueName;
        private int? documentId;
        private string contentType;
        private Stream stream;

        public string Name
        {
            get { return name; }
        }

        public Guid UniqueName
        {
            get { return uniqueName; }
        }

        public int? DocumentId
        {
            get { return documentId; }
        }

        public string ContentType
        {
            get
            {
                // A null or empty content type falls back to the generic binary type below.
                if (!string.IsNullOrEmpty(contentType))
                {
                    return contentType;
                }

                return "application/octet-stream";
            }
        }

        public string Url
        {
            get { throw new NotImplementedException(); }
        }

        public bool EmbeddedImage
        {
            get { throw new NotImplementedException(); }
        }

        public Stream GetStream()
        {
            return this.stream;
        }

        public LinkedResourceAttachment(string name, Guid uniqueName, int? documentId, string contentType, Stream stream)
        {
            this.name = name;
            this.uniqueName = uniqueName;
            this.documentId = documentId;
            this.contentType = contentType;
            this.stream = stream;
        }

        public LinkedResource ToLinkedResource()
        {
            var resource = new LinkedResource(GetStream(), this.Name, this.ContentType);
            // The GUID's default string form, hyphenated hex groups, becomes the Content-ID, which
            // a cid: reference in an HTML body has to match.
            resource.ContentId = (MessageId)this.UniqueName.ToString();

            return resource;
        }
    }
}
