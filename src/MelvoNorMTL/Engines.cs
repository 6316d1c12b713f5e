/*
 * Keeps a process-wide registry of named MelvoNorMTLengine instances behind one reader-writer
 * lock, plus one RemoteCommandsCoordinator created with the class. AddEngine, RemoveEngine and
 * Dispose take the write lock and dispose the engines they displace while holding it. GetEngine
 * takes the read lock, so lookups can run together. The registry owns what it holds: replacing,
 * removing or clearing a name disposes its engine.
 */
namespace MelvoNor.MTL
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public static class Engines
    {
        /// <summary>
        /// Created once, when the class is first used, and shared by all callers.
        /// </summary>
        public static RemoteCommandsCoordinator _RMQC = new RemoteCommandsCoordinator();

        private static ReaderWriterLockSlim _sync_engines = new ReaderWriterLockSlim();
        /// <summary>
        /// Keys use the default case-sensitive string comparer; a null name makes the dictionary
        /// throw ArgumentNullException, and the finally blocks still release the lock.
        /// </summary>
        private static Dictionary<string, MelvoNorMTLengine> _engines = new Dictionary<string, MelvoNorMTLengine>();
        /// <summary>
        /// Re-registering a name disposes the engine it held before.
        /// </summary>
        public static void AddEngine(string engineName, MelvoNorMTLengine engine)
        {
            _sync_engines.EnterWriteLock();
            try
            {
                MelvoNorMTLengine old_engine = null;
                // Registering the same instance again under its own name disposes it and then
                // stores the disposed instance.
                if (_engines.TryGetValue(engineName, out old_engine))
                {
                    old_engine.Dispose();
                    _engines[engineName] = engine;
                }
                else
                {
                    _engines.Add(engineName, engine);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                _sync_engines.ExitWriteLock();
            }
        }

        public static void RemoveEngine(string engineName)
        {
            _sync_engines.EnterWriteLock();
            try
            {
                MelvoNorMTLengine removed_engine = null;
                if (_engines.TryGetValue(engineName, out removed_engine))
                {
                    removed_engine.Dispose();
                    // Disposal comes first, so if it throws, the entry stays registered; an
                    // unknown name does nothing.
                    _engines.Remove(engineName);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                _sync_engines.ExitWriteLock();
            }
        }

        public static MelvoNorMTLengine GetEngine(string engineName)
        {
            _sync_engines.EnterReadLock();
            try
            {
                MelvoNorMTLengine out_engine;
                // An unknown name gives null rather than an exception.
                _engines.TryGetValue(engineName, out out_engine);
                return out_engine;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                _sync_engines.ExitReadLock();
            }
        }

        public static void Dispose()
        {
            _sync_engines.EnterWriteLock();
            try
            {
                // If one engine's Dispose throws, the loop stops there: later engines stay
                // undisposed and the dictionary is not cleared.
                foreach (KeyValuePair<string, MelvoNorMTLengine> kvp in _engines)
                {
                    kvp.Value.Dispose();
                }
                _engines.Clear();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                _sync_engines.ExitWriteLock();
            }
        }
    }
}
