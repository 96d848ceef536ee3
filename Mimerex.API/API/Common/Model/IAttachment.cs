using System;
using System.IO;

namespace Mimerex.API.Common.Model
{
    /// <summary>
    /// A file attached to or embedded in a message.
    /// </summary>
    public interface IAttachment
    {
        string Name { get; }

        Guid UniqueName { get; }

        int? DocumentId { get; }

        string ContentType { get; }

        string Url { get; }

        /// <summary>
        /// True for an image embedded in the message rather than attached to it.
        /// </summary>
        bool EmbeddedImage { get; }

        Stream GetStream();
    }
}
