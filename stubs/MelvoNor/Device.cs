// Replacement for the storage library that the engine is built on, which can't be had: the device
// keeps every raw file in memory and, unless it is in memory only, appends each flush or commit to
// its byte store as one batch that is replayed on open.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace MelvoNor
{
    internal abstract class ByteStore : IDisposable
    {
        /// <summary>The stored bytes of each segment (a file or a volume) in order.</summary>
        public abstract List<byte[]> Load();

        /// <summary>Cuts a segment back to its last whole batch.</summary>
        public abstract void Truncate(int segment, long length);

        public abstract void Append(byte[] batch);

        public abstract void Dispose();
    }

    internal sealed class FileStore : ByteStore
    {
        private readonly FileStream _stream;

        public FileStore(string path)
        {
            _stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        }

        public override List<byte[]> Load()
        {
            var bytes = new byte[_stream.Length];
            _stream.Position = 0;
            _stream.Read(bytes, 0, bytes.Length);
            return new List<byte[]> { bytes };
        }

        public override void Truncate(int segment, long length)
        {
            _stream.SetLength(length);
        }

        public override void Append(byte[] batch)
        {
            _stream.Seek(0, SeekOrigin.End);
            _stream.Write(batch, 0, batch.Length);
            _stream.Flush(true);
        }

        public override void Dispose()
        {
            _stream.Dispose();
        }
    }

    internal sealed class Device : IDisposable
    {
        private const byte _opWrite = 1;
        private const byte _opDelete = 2;

        private readonly ByteStore _store;
        private readonly ulong _quota;
        private readonly object _sync = new object();
        private readonly Dictionary<ulong, MemoryStream> _files = new Dictionary<ulong, MemoryStream>();
        private readonly Dictionary<int, MemoryStream> _pending = new Dictionary<int, MemoryStream>();
        private readonly Dictionary<int, int> _batchDepth = new Dictionary<int, int>();
        private ulong _nextHandle = 1;
        private ulong _totalBytes;
        private bool _disposed;

        /// <summary>A null store keeps everything in memory, within the quota.</summary>
        public Device(ByteStore store, ulong quota)
        {
            _store = store;
            _quota = quota;
            if (_store == null)
            {
                return;
            }
            List<byte[]> segments = _store.Load();
            for (int i = 0; i < segments.Count; i++)
            {
                long good = Replay(segments[i]);
                if (good < segments[i].Length)
                {
                    _store.Truncate(i, good);
                }
            }
        }

        public bool IsEmpty
        {
            get { lock (_sync) return _nextHandle == 1; }
        }

        public ulong Create()
        {
            lock (_sync)
            {
                ulong handle = _nextHandle;
                Write(handle, 0, new byte[0], 0, 0);
                return handle;
            }
        }

        public bool Exists(ulong handle)
        {
            lock (_sync) return _files.ContainsKey(handle);
        }

        public ulong Length(ulong handle)
        {
            lock (_sync) return (ulong)File(handle).Length;
        }

        public void Read(ulong handle, ulong position, byte[] buffer, int offset, int count)
        {
            lock (_sync)
            {
                MemoryStream file = File(handle);
                Array.Clear(buffer, offset, count);
                if (position < (ulong)file.Length)
                {
                    int available = (int)Math.Min((ulong)count, (ulong)file.Length - position);
                    Buffer.BlockCopy(file.GetBuffer(), (int)position, buffer, offset, available);
                }
            }
        }

        public void Write(ulong handle, ulong position, byte[] buffer, int offset, int count)
        {
            lock (_sync)
            {
                CheckOpen();
                long grows = Math.Max(0, (long)position + count - (_files.TryGetValue(handle, out MemoryStream file) ? file.Length : 0));
                if (_store == null && _totalBytes + (ulong)grows > _quota)
                {
                    throw new IOException("MelvoNor: the quota of " + _quota + " bytes is exceeded");
                }
                var writer = new BinaryWriter(Pending());
                writer.Write(_opWrite);
                writer.Write(handle);
                writer.Write(position);
                writer.Write(count);
                writer.Write(buffer, offset, count);
                Apply(handle, position, buffer, offset, count);
            }
        }

        public void Delete(ulong handle)
        {
            lock (_sync)
            {
                CheckOpen();
                File(handle);
                var writer = new BinaryWriter(Pending());
                writer.Write(_opDelete);
                writer.Write(handle);
                ApplyDelete(handle);
            }
        }

        /// <summary>Writes the calling thread's changes to the store as one batch, unless a batch is open.</summary>
        public void Flush()
        {
            lock (_sync)
            {
                int thread = Thread.CurrentThread.ManagedThreadId;
                if (!_batchDepth.ContainsKey(thread))
                {
                    FlushThread(thread);
                }
            }
        }

        public void BeginBatch()
        {
            lock (_sync)
            {
                int thread = Thread.CurrentThread.ManagedThreadId;
                _batchDepth.TryGetValue(thread, out int depth);
                _batchDepth[thread] = depth + 1;
            }
        }

        public void EndBatch()
        {
            lock (_sync)
            {
                int thread = Thread.CurrentThread.ManagedThreadId;
                if (--_batchDepth[thread] == 0)
                {
                    _batchDepth.Remove(thread);
                    FlushThread(thread);
                }
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }
                foreach (int thread in new List<int>(_pending.Keys))
                {
                    FlushThread(thread);
                }
                _disposed = true;
                _store?.Dispose();
            }
        }

        private void CheckOpen()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("MelvoNor.StorageEngine");
            }
        }

        private MemoryStream File(ulong handle)
        {
            if (!_files.TryGetValue(handle, out MemoryStream file))
            {
                throw new IOException("MelvoNor: raw file " + handle + " does not exist");
            }
            return file;
        }

        private MemoryStream Pending()
        {
            int thread = Thread.CurrentThread.ManagedThreadId;
            if (!_pending.TryGetValue(thread, out MemoryStream pending))
            {
                pending = new MemoryStream();
                _pending.Add(thread, pending);
            }
            return pending;
        }

        private void Apply(ulong handle, ulong position, byte[] buffer, int offset, int count)
        {
            if (!_files.TryGetValue(handle, out MemoryStream file))
            {
                file = new MemoryStream();
                _files.Add(handle, file);
                _nextHandle = Math.Max(_nextHandle, handle + 1);
            }
            long before = file.Length;
            file.Position = (long)position;
            file.Write(buffer, offset, count);
            _totalBytes += (ulong)(file.Length - before);
        }

        private void ApplyDelete(ulong handle)
        {
            _totalBytes -= (ulong)_files[handle].Length;
            _files.Remove(handle);
        }

        private void FlushThread(int thread)
        {
            if (!_pending.TryGetValue(thread, out MemoryStream pending))
            {
                return;
            }
            _pending.Remove(thread);
            if (_store == null || pending.Length == 0)
            {
                return;
            }
            byte[] payload = pending.ToArray();
            var batch = new MemoryStream();
            var writer = new BinaryWriter(batch);
            writer.Write(payload.Length);
            writer.Write(payload);
            writer.Write(Checksum(payload, 0, payload.Length));
            _store.Append(batch.ToArray());
        }

        /// <summary>Applies the whole batches of a segment and returns where the last one ends.</summary>
        private long Replay(byte[] segment)
        {
            int position = 0;
            while (segment.Length - position >= 8)
            {
                int length = BitConverter.ToInt32(segment, position);
                if (length < 0 || length > segment.Length - position - 8
                    || BitConverter.ToUInt32(segment, position + 4 + length) != Checksum(segment, position + 4, length))
                {
                    break;
                }
                var reader = new BinaryReader(new MemoryStream(segment, position + 4, length));
                while (reader.BaseStream.Position < length)
                {
                    byte op = reader.ReadByte();
                    ulong handle = reader.ReadUInt64();
                    if (op == _opDelete)
                    {
                        ApplyDelete(handle);
                        continue;
                    }
                    ulong at = reader.ReadUInt64();
                    byte[] bytes = reader.ReadBytes(reader.ReadInt32());
                    Apply(handle, at, bytes, 0, bytes.Length);
                }
                position += length + 8;
            }
            return position;
        }

        private static uint Checksum(byte[] data, int offset, int count)
        {
            uint hash = 2166136261;
            for (int i = offset; i < offset + count; i++)
            {
                hash = (hash ^ data[i]) * 16777619;
            }
            return hash;
        }
    }
}
