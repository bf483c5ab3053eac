/*
 * Keeps file contents in memory, keyed by the caller's path string and capped by a total byte
 * budget. BeginGetCachedFile answers a hit at once on the calling thread. In every case it also
 * reads the file again in a background delegate, inserts or replaces the entry under lock, then
 * evicts in insertion order through ClearUnusedCachedFiles. Results and errors reach the caller
 * through an Operation, which EndGetCachedFile unwraps. The dictionary, the queue and the byte
 * total are shared state guarded by lock (this).
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CYNOVIA
{
    public class FileCache
    {
        public FileCache()
        {
            // 32 << 20 is 33,554,432 bytes, i.e. 32 MiB.
            MaxCacheSizeInBytes = 32 << 20;
        }

        /// <summary>
        /// The bytes of the cached entries: a refresh or update adds the change of an entry's size,
        /// an eviction takes its bytes off.
        /// </summary>
        long cacheSizeInBytes = 0;
        long MaxCacheSizeInBytes { get; set; }

        /// <summary>
        /// The dictionary serves lookups, while the queue keeps paths in the order they were first
        /// added and decides eviction order.
        /// </summary>
        readonly Dictionary<string, CachedFile> filesByPath = new Dictionary<string, CachedFile>();
        readonly Queue<string> filesQueue = new Queue<string>();

        public IAsyncResult BeginGetCachedFile(string path, AsyncCallback cb)
        {
            Operation op = new Operation(cb);

            //is the file already cached?
            CachedFile existingCachedFile = null;

            lock (this)
            { filesByPath.TryGetValue(path, out existingCachedFile); }

            // A hit invokes the callback synchronously with the cached entry and marks the
            // operation as completed synchronously. The disk read below still runs and refreshes
            // the entry.
            if (existingCachedFile != null)
            {
                Logs.WriteToLog(LogModule.cache, path, LogLevel.Debug, "file found in cache");
                op.completedSynchronously = true;
                op.DoCallback(existingCachedFile);
            }

            //read the file from disk
            Action a = delegate
            {
                try
                {
                    CachedFile newCachedFile = new CachedFile { Path = path };

                    // The path may list candidates separated by ';' and the first existing one is
                    // read. For example, with "a.dat;b.dat" and a.dat missing, the missing file is
                    // logged and b.dat is read.
                    foreach (var fn in path.Split(';'))
                    {
                        if (File.Exists(fn))
                        {
                            newCachedFile.Data = File.ReadAllBytes(fn);
                            newCachedFile.OpenedFileName = fn;
                            break;
                        }
                        else Logs.WriteToLog(LogModule.cache, null, LogLevel.Debug, "cannot locate file '{0}'", fn);
                    }

                    if (newCachedFile.Data == null)
                    {
                        Logs.WriteToLog(LogModule.cache, path, LogLevel.Warning, "cannot locate file");
                        // Thrown so that the catch below delivers it to the caller through
                        // DoCallbackWithException and End rethrows it.
                        throw new ApplicationException(string.Format("cannot locate file(s): {0}", path));
                    }

                    lock (this)//save cache
                    {
                        // A refresh marks the new entry as reused, which lets eviction requeue it.
                        // The total changes by the size difference, so 1,000 bytes replaced by
                        // 1,500 adds 500.
                        if (filesByPath.ContainsKey(path))//already cached - update it
                        {
                            newCachedFile.WasReused = true;
                            cacheSizeInBytes += newCachedFile.Data.Length - filesByPath[path].Data.Length;
                            filesByPath[path] = newCachedFile;
                            Logs.WriteToLog(LogModule.cache, path, LogLevel.Debug, "cached file was updated");
                        }
                        else//add
                        {
                            filesByPath.Add(path, newCachedFile);
                            filesQueue.Enqueue(path);
                            cacheSizeInBytes += newCachedFile.Data.Length;
                            Logs.WriteToLog(LogModule.cache, path, LogLevel.Debug, "file was added to cache. cache size = {0} bytes", cacheSizeInBytes);

                            // Eviction runs only after an add, inside the lock that it relies on.
                            ClearUnusedCachedFiles();
                        }
                    }

                    // When a hit has already answered, the callback is skipped so the caller is
                    // notified only once.
                    if (existingCachedFile == null)//if not from cache
                        op.DoCallback(newCachedFile);
                }
                catch (Exception exc)
                {
                    try
                    {
                        // If the user's callback itself throws, that exception is logged here
                        // instead of escaping the background invocation.
                        op.DoCallbackWithException(exc);
                    }
                    catch (Exception exc2)
                    {
                        Logs.OnException(exc2, this, "executing callback", true);
                    }
                }
            };

            // BeginInvoke runs the read asynchronously, and its completion callback calls
            // EndInvoke to finish the invocation.
            a.BeginInvoke(ar => a.EndInvoke(ar), null);

            return op;
        }

        /// <summary>              
        ///removes unused file(s)
        ///called inside lock (this)
        ///also, decreases cacheSizeInBytes
        /// </summary>
        private void ClearUnusedCachedFiles()
        {
            int i = 0;
            // Takes paths from the front of the queue until the total is within budget. A reused
            // entry goes to the back instead of being removed while i is below the remaining queue
            // count. This bounds the requeues in one pass: once i reaches that count, reused
            // entries are removed as well.
            while (cacheSizeInBytes > MaxCacheSizeInBytes)
            {
                i++;

                string filePath = filesQueue.Dequeue();

                if (!filesByPath.ContainsKey(filePath))
                {
                    //ERROR
                    break;
                }

                CachedFile file = filesByPath[filePath];

                if (file.WasReused && (i < filesQueue.Count))
                {
                    filesQueue.Enqueue(filePath);
                    continue;
                }

                cacheSizeInBytes -= file.Data.Length;
                filesByPath.Remove(filePath);
                Logs.WriteToLog(LogModule.cache, filePath, LogLevel.Debug, "file was removed from cache. cache size = {0} bytes", cacheSizeInBytes);
            }
        }



        public CachedFile EndGetCachedFile(IAsyncResult ar)
        {
            // Rethrows a stored failure wrapped in a new Exception. Otherwise it returns the
            // CachedFile passed to DoCallback.
            return (CachedFile)CYNOVIA.Operation.End(ar);
        }

        /// <summary>
        /// Only existing entries are changed, and the cached size total by the change of their
        /// size. Unknown paths are ignored.
        /// </summary>
        public void UpdateCachedFile(string path, byte[] newData)
        {
            CachedFile cf;
            lock (this)
            {
                if (filesByPath.TryGetValue(path, out cf))
                {
                    // No eviction runs here, so the total can stay above the maximum until the
                    // next add.
                    cacheSizeInBytes += newData.Length - cf.Data.Length;
                    cf.Data = newData;
                }
            }
        }

        public class CachedFile
        {
            public byte[] Data { get; set; }//the contents of the file
            public string Path { get; set; }//the path given by the user
            public string OpenedFileName { get; set; }//the path that was located
            public bool WasReused { get; set; }//reuse flag
        }
    }
}
