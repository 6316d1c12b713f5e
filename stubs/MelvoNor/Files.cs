// Replacement for the storage library that the engine is built on, which can't be had: raw files,
// addressed by handle, that are read and written at positions.
namespace MelvoNor.Files
{
    public class RawFile
    {
        private readonly Device _device;

        internal RawFile(Device device, ulong handle)
        {
            _device = device;
            Handle = handle;
        }

        public ulong Handle { get; }

        public ulong Length
        {
            get { return _device.Length(Handle); }
        }

        /// <summary>Bytes past the end read as zeros.</summary>
        public void Read(ulong position, byte[] buffer, int offset, int count)
        {
            _device.Read(Handle, position, buffer, offset, count);
        }

        public void Write(ulong position, byte[] buffer, int offset, int count)
        {
            _device.Write(Handle, position, buffer, offset, count);
        }

        public void Flush()
        {
            _device.Flush();
        }

        public void Close()
        {
            _device.Flush();
        }
    }

    public class FileSystem
    {
        private readonly Device _device;

        internal FileSystem(Device device)
        {
            _device = device;
        }

        public RawFile CreateFile()
        {
            RawFile file = new RawFile(_device, _device.Create());
            file.Flush();
            return file;
        }

        public RawFile OpenFile(ulong handle)
        {
            if (!_device.Exists(handle))
            {
                throw new System.IO.IOException("MelvoNor: raw file " + handle + " does not exist");
            }
            return new RawFile(_device, handle);
        }

        public void DeleteFile(ulong handle)
        {
            _device.Delete(handle);
            _device.Flush();
        }
    }
}

namespace MelvoNor.Persist
{
    /// <summary>Named by the engine's table properties; the replacement keeps records through its own codec.</summary>
    public interface IBinaryPersist<T>
    {
    }
}

namespace MelvoNor.General.Collections
{
    /// <summary>Named by the engine's table properties; nothing calls a member of it.</summary>
    public interface IIndexer<T>
    {
    }
}
