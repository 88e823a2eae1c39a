/*
 * Wraps a FileSystemWatcher on one directory and filter, and forwards its changed, created,
 * deleted and renamed notifications to callbacks the owner supplies. A caller constructs it,
 * assigns whichever callbacks it needs and then calls FileListenerStart; until then no events are
 * raised. FileListenerStop pauses events without discarding the watcher. Before a change is
 * forwarded, the file's last write time is stored in a dictionary shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WiFiDownloadWrapper
{
    class FileListener
    {
        // member
        private FileSystemWatcher mfileSystemWatcher;
        /// <summary>
        /// Because this map is static, entries from every listener share one map keyed by full
        /// path, and each change event overwrites the entry for its path rather than adding a
        /// duplicate.
        /// </summary>
        private static Dictionary<string, DateTime> lastWriteDate = new Dictionary<string, DateTime>();

        public delegate void OnProcess(object source, FileSystemEventArgs e);

        // public process
        private OnProcess OnChanged;
        private OnProcess OnCreated;
        private OnProcess OnDeleted;
        private OnProcess OnRenamed;
        public FileListener(string filePath, string strFilter)
        {
            try
            {
                mfileSystemWatcher = new FileSystemWatcher(filePath);
                mfileSystemWatcher.Filter = strFilter;
                // Name, directory-name, last-write and last-access changes all count, so merely
                // reading a matching file can raise Changed.
                mfileSystemWatcher.NotifyFilter = (NotifyFilters.FileName
                   | NotifyFilters.DirectoryName
                   | NotifyFilters.LastWrite
                   | NotifyFilters.LastAccess);


                mfileSystemWatcher.Changed += new FileSystemEventHandler(OnMyChanged);
                mfileSystemWatcher.Created += new FileSystemEventHandler(OnMyCreated);
                mfileSystemWatcher.Deleted += new FileSystemEventHandler(OnMyDeleted);
                // OnMyRenamed takes the base FileSystemEventArgs, which delegate parameter
                // contravariance allows, so the renamed callback receives a RenamedEventArgs that
                // it must cast to reach the old name.
                mfileSystemWatcher.Renamed += new RenamedEventHandler(OnMyRenamed);

            }
            catch (Exception e)
            {
                // Errors from an invalid path or filter are rethrown with only their message kept,
                // so the original exception type and stack trace are lost.
                throw new Exception("FileListener error:" + e.Message);
            }
        }

        public void FileListenerStart()
        {
            try
            {
                if(mfileSystemWatcher != null)
                    mfileSystemWatcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                throw new Exception("FileListenStart error:" + e.Message);
            }
        }

        public void FileListenerStop()
        {
            try
            {
                if (mfileSystemWatcher != null)
                    mfileSystemWatcher.EnableRaisingEvents = false;
            }
            catch (Exception e)
            {
                throw new Exception("FileListenStop error:" + e.Message);
            }
        }

        /// <summary>
        /// Each setter replaces the previous callback rather than adding to it, so only the last
        /// callback assigned for an event is called.
        /// </summary>
        public void FileListenerSetChanged(OnProcess process)
        {
            try
            {
                OnChanged = process;
            }
            catch (Exception e)
            {
                throw new Exception("FileListenerSetChanged error:" + e.Message);
            }
        }
        public void FileListenerSetCreated(OnProcess process)
        {
            try
            {
                OnCreated = process;
            }
            catch (Exception e)
            {
                throw new Exception("FileListenerSetCreated error:" + e.Message);
            }
        }

        public void FileListenerSetDeleted(OnProcess process)
        {
            try
            {
                OnDeleted = process;
            }
            catch (Exception e)
            {
                throw new Exception("FileListenerSetDeleted error:" + e.Message);
            }
        }

        public void FileListenerSetRenamed(OnProcess process)
        {
            try
            {
                OnRenamed = process;
            }
            catch (Exception e)
            {
                throw new Exception("FileListenerSetRenamed error:" + e.Message);
            }
        }

        private void OnMyChanged(object source, FileSystemEventArgs e)
        {
            string strFilePath = e.FullPath;
            DateTime lastWrite;
            // FileSystemWatcher raises events on a thread-pool thread, so this read and the
            // dictionary update run off the caller's thread, and the time is stored before the
            // owner's callback runs.
            lastWrite = System.IO.File.GetLastWriteTime(strFilePath); 

            if (lastWriteDate.ContainsKey(strFilePath))
                lastWriteDate[strFilePath] = lastWrite;
            else
                lastWriteDate.Add(strFilePath, lastWrite);

            

            if (OnChanged != null)
            {
                OnChanged(source, e);
            }
        }

        private void OnMyCreated(object source, FileSystemEventArgs e)
        {
            if (OnCreated != null)
            {
                OnCreated(source, e);
            }
        }

        private void OnMyDeleted(object source, FileSystemEventArgs e)
        {
            if (OnDeleted != null)
            {
                OnDeleted(source, e);
            }
        }

        private void OnMyRenamed(object source, FileSystemEventArgs e)
        {
            if (OnRenamed != null)
            {
                OnRenamed(source, e);
            }
        }


    }
}
