using System;
using System.Collections.Generic;

namespace QuasaRo.ContentTransfer.Common.Storage
{
    /// <summary>
    /// A media item whose content lies in a file.
    /// </summary>
    public interface IMedia
    {
        string PhysicalPath { get; }
    }

    /// <summary>
    /// The metadata of a set of media items, as handed to an IMediaDataStorage.
    /// </summary>
    public interface IMediaData
    {
    }

    public interface IMediaStorage
    {
        void Store(IMedia data, string location);

        IEnumerable<IMedia> GetMedia(string location, ref Exception lastException);
    }

    public interface IMediaDataStorage
    {
        void Store(IMediaData data, string location);
    }
}
