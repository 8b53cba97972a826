/*
 * Declares what a remote backend must offer, with every item addressed by a relative path:
 * connecting, folders, existence checks, listing, streams opened at a byte offset, timestamps and
 * deletion.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LanTransfer
{
    public interface ITransport : IDisposable
    {
        string Name { get; }
        bool CanResume { get; }
        bool CanParallel { get; }
        void Connect();
        void MkDir(string rel);
        bool Exists(string rel);
        long Stat(string rel);
        DateTime StatTime(string rel);
        List<RemoteItem> List(string rel);
        Stream OpenRead(string rel, long offset);
        Stream OpenWrite(string rel, long offset);
        void SetModified(string rel, DateTime utc);
        void Delete(string rel);
    }
}
