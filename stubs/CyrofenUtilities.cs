// Stand-in for the host framework's Cyrofen.Utilities library (the desktop asset browser is not
// rebuilt): change notification, drive polling, shell link reading and the application's
// folders. Settings: SEARCHLOCAL_APP_FOLDER and SEARCHLOCAL_APP_LANG.
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Cyrofen.Utilities
{
    public abstract class PropertyChangeNotifier : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public virtual void Dispose()
        {
            PropertyChanged = null;
        }
    }

    /// <summary>
    /// Polls the ready drives each second and raises DiscChanged when their set changes.
    /// </summary>
    public class DiscFinder
    {
        private Timer m_timer = null;
        private string m_drives = null;

        public event EventHandler<EventArgs> DiscChanged;

        public void BeginHandlingDiscEvents()
        {
            m_drives = ReadyDrives();
            m_timer = new Timer(OnPoll, null, 1000, 1000);
        }

        private void OnPoll(object state)
        {
            string drives = ReadyDrives();
            if (Interlocked.Exchange(ref m_drives, drives) != drives)
            {
                EventHandler<EventArgs> handler = DiscChanged;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }

        private static string ReadyDrives()
        {
            return String.Join("\n", DriveInfo.GetDrives().Where(drive => drive.IsReady).Select(drive => drive.Name));
        }
    }

    public static class FileUtils
    {
        /// <summary>
        /// The target of a Windows shell link (.lnk): the local base path of its LinkInfo, and the
        /// common path suffix after it. Null for a null path, no .lnk or an unreadable link.
        /// </summary>
        public static string GetShortCutTargetPath(string path)
        {
            if (path == null || !path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                byte[] data = File.ReadAllBytes(path);
                // ShellLinkHeader: HeaderSize 0x4C, LinkFlags at 0x14
                if (BitConverter.ToInt32(data, 0) != 0x4C)
                {
                    return null;
                }
                int flags = BitConverter.ToInt32(data, 0x14);
                int linkInfo = 0x4C;
                if ((flags & 0x1) != 0) // HasLinkTargetIDList: skip the IDList and its size
                {
                    linkInfo += 2 + BitConverter.ToUInt16(data, linkInfo);
                }
                // HasLinkInfo, then VolumeIDAndLocalBasePath in the LinkInfoFlags
                if ((flags & 0x2) == 0 || (BitConverter.ToInt32(data, linkInfo + 8) & 0x1) == 0)
                {
                    return null;
                }
                return ReadString(data, linkInfo + BitConverter.ToInt32(data, linkInfo + 16)) +
                    ReadString(data, linkInfo + BitConverter.ToInt32(data, linkInfo + 24));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string ReadString(byte[] data, int start)
        {
            int end = Array.IndexOf(data, (byte)0, start);
            return Encoding.Default.GetString(data, start, end - start);
        }
    }

    public static class FontUtils
    {
        public static string WindowsFontDir
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.Fonts); }
        }
    }

    public class AppBoxInfo
    {
        private static readonly AppBoxInfo s_instance = new AppBoxInfo();

        public static AppBoxInfo GetInstance()
        {
            return s_instance;
        }

        /// <summary>
        /// The application's folder for its current language; its last name is the application's.
        /// </summary>
        public string AppCurrentLangAppFolder
        {
            get
            {
                return Environment.GetEnvironmentVariable("SEARCHLOCAL_APP_FOLDER") ??
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Draw");
            }
        }

        public string AppLangDir
        {
            get { return Environment.GetEnvironmentVariable("SEARCHLOCAL_APP_LANG") ?? "EN"; }
        }
    }
}
