/*
 * Declares a disposable contract for a source of files addressed by path strings, offering
 * existence checks, whole-file byte reads, directory listings, a description and a stamp string
 * for each path.
 */
using System;
using System.Collections.Generic;
using System.Collections.Frozen;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using ZstdSharp;

namespace Sellanix.Core.GameFiles;

public interface IGameSource : IDisposable
{
    bool Exists(string romfsPath);
    byte[] Read(string romfsPath);
    IEnumerable<string> List(string dir);
    string Describe { get; }
    string Stamp(string romfsPath);
}
