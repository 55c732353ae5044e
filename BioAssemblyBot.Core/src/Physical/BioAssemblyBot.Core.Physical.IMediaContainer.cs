/*
 * Declares a media container with a read-only Guid, an editable name and a type.
 */
using System;

namespace BioAssemblyBot.Core.Physical
{
    public interface IMediaContainer
    {
        Guid Id { get; }

        string Name { get; set; }

        MediaContainerType MediaContainerType { get; }
    }
}
