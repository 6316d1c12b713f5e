// Replacement for the storage library that the engine is built on, which can't be had: a chain of
// volume files, each starting with a header that holds its quota and its place in the chain.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelvoNor.Volumes
{
    public class Volume
    {
        internal const int _HeaderSize = 16;
        private const int _magic = 0x4D4E564C;

        /// <summary>Opens an existing volume file and reads its header.</summary>
        public Volume(string path)
        {
            Path = path;
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (reader.BaseStream.Length < _HeaderSize || reader.ReadInt32() != _magic)
                {
                    throw new IOException("MelvoNor: " + path + " is not a volume");
                }
                Quota = reader.ReadUInt64();
                Index = reader.ReadInt32();
            }
        }

        internal Volume(string path, ulong quota, int index)
        {
            Path = path;
            Quota = quota;
            Index = index;
            using (var writer = new BinaryWriter(new FileStream(path, FileMode.CreateNew)))
            {
                writer.Write(_magic);
                writer.Write(quota);
                writer.Write(index);
            }
        }

        internal string Path { get; }

        internal ulong Quota { get; }

        internal int Index { get; }
    }

    public class VolumeChain
    {
        public delegate void QuotaExceedDelegate(VolumeChain sender, out string newVolumeFileName, out ulong volumeQuota);

        public event QuotaExceedDelegate QuotaExceed;

        private readonly List<Volume> _volumes = new List<Volume>();

        public Volume[] Volumes
        {
            get { return _volumes.ToArray(); }
        }

        public void Add(Volume volume)
        {
            _volumes.Add(volume);
        }

        internal void Sort()
        {
            _volumes.Sort((a, b) => a.Index.CompareTo(b.Index));
        }

        /// <summary>Asks for, creates and adds the next volume.</summary>
        internal Volume AddNext()
        {
            if (QuotaExceed == null)
            {
                throw new IOException("MelvoNor: the volume chain is full and nothing gives a new volume");
            }
            QuotaExceed(this, out string fileName, out ulong quota);
            var volume = new Volume(fileName, quota, _volumes.Count == 0 ? 0 : _volumes.Last().Index + 1);
            Add(volume);
            return volume;
        }
    }
}

namespace MelvoNor
{
    using MelvoNor.Volumes;

    internal sealed class ChainStore : ByteStore
    {
        private readonly VolumeChain _chain;

        public ChainStore(VolumeChain chain)
        {
            _chain = chain;
            _chain.Sort();
        }

        public override List<byte[]> Load()
        {
            return _chain.Volumes.Select(v => File.ReadAllBytes(v.Path).Skip(Volume._HeaderSize).ToArray()).ToList();
        }

        public override void Truncate(int segment, long length)
        {
            using (var stream = new FileStream(_chain.Volumes[segment].Path, FileMode.Open))
            {
                stream.SetLength(Volume._HeaderSize + length);
            }
        }

        public override void Append(byte[] batch)
        {
            Volume last = _chain.Volumes.LastOrDefault();
            long length = last == null ? 0 : new FileInfo(last.Path).Length;
            if (last == null || (length > Volume._HeaderSize && (ulong)(length + batch.Length) > last.Quota))
            {
                last = _chain.AddNext();
            }
            using (var stream = new FileStream(last.Path, FileMode.Append, FileAccess.Write))
            {
                stream.Write(batch, 0, batch.Length);
                stream.Flush(true);
            }
        }

        public override void Dispose()
        {
        }
    }
}
