// Stand-in for the operating system's desktop clipboard, which this host reaches and a test
// machine lacks: a folder with one file a format. Read all, replace all, and watch for changes.
using System;
using System.Collections.Generic;
using System.IO;

namespace Proxy
{
    public class DesktopClipboard
    {
        private string folder_;
        private FileSystemWatcher watcher_;

        public event Action Changed;

        public DesktopClipboard(string folder)
        {
            folder_ = folder;
            Directory.CreateDirectory(folder);
        }

        public SortedDictionary<string, byte[]> ReadAll()
        {
            SortedDictionary<string, byte[]> items = new SortedDictionary<string, byte[]>();
            foreach (string path in Directory.GetFiles(folder_))
            {
                try
                {
                    items[Path.GetFileName(path)] = File.ReadAllBytes(path);
                }
                catch (IOException)
                {
                    // Removed while reading: no longer on the clipboard.
                }
            }
            return items;
        }

        public void WriteAll(IDictionary<string, byte[]> items)
        {
            foreach (string path in Directory.GetFiles(folder_))
            {
                File.Delete(path);
            }
            foreach (var item in items)
            {
                File.WriteAllBytes(Path.Combine(folder_, item.Key), item.Value);
            }
        }

        public void Watch(bool enable)
        {
            if (enable && watcher_ == null)
            {
                watcher_ = new FileSystemWatcher(folder_);
                FileSystemEventHandler changed = (sender, e) => { if (Changed != null) Changed(); };
                watcher_.Changed += changed;
                watcher_.Created += changed;
                watcher_.Deleted += changed;
                watcher_.Renamed += (sender, e) => changed(sender, e);
                watcher_.EnableRaisingEvents = true;
            }
            else if (!enable && watcher_ != null)
            {
                watcher_.Dispose();
                watcher_ = null;
            }
        }
    }
}
