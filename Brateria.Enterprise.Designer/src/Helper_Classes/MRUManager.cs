/*
 * Keeps a most-recently-used file list in memory and mirrors it into the MainSettings.MRU string
 * collection. AddMRU moves a file to the top or inserts it there, and RemoveMRU drops it; each
 * then rewrites the settings collection. LoadAllMRU rebuilds the in-memory list from settings.
 * Entries match on file name and folder path, ignoring case.
 */
using System;
using System.IO;
using System.Linq;
using Telerik.Windows.Data;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;

namespace Brateria.Enterprise.Designer.Helper_Classes
{
    public class RecentMRUs
    {
        public string FileName { get; set; }
        public string FolderPath { get; set; }
        /// <summary>
        /// This is the directory part of FolderPath, i.e. the folder's parent: for C:\a\b it yields
        /// C:\a.
        /// </summary>
        public string FolderName => Path.GetDirectoryName(FolderPath);
        public DateTime CurrentDate { get; set; }
    }

    public static class MRUManager
    {
        private static RadObservableCollection<RecentMRUs> _mruList;
        public static RadObservableCollection<RecentMRUs> MRUList
        {
            // Created on first access, so the property never returns null.
            get { return _mruList ?? (_mruList = new RadObservableCollection<RecentMRUs>()); }
        }

        public static bool AddMRU(string fullFilename)
        {
            var _MRU = new RecentMRUs();
            _MRU.CurrentDate = DateTime.Now;
            _MRU.FileName = Path.GetFileName(fullFilename);
            _MRU.FolderPath = Path.GetDirectoryName(fullFilename);

            // An existing entry for the same path is removed first, so the file appears once, at
            // index 0.
            var tmp = MRUList.FirstOrDefault(m => m.FileName.Equals(_MRU.FileName, StringComparison.OrdinalIgnoreCase) && m.FolderPath.Equals(_MRU.FolderPath, StringComparison.OrdinalIgnoreCase));

            if (tmp != null)
            {
                MRUList.Remove(tmp);
            }

            MRUList.Insert(0, _MRU);
            SaveMRU();
            return true;
        }

        public static bool RemoveMRU(string name)
        {
            var remove = MRUList.FirstOrDefault(m => m.FileName.Equals(Path.GetFileName(name), StringComparison.OrdinalIgnoreCase) && m.FolderPath.Equals(Path.GetDirectoryName(name), StringComparison.OrdinalIgnoreCase));

            if (remove != null)
            {
                MRUList.Remove(remove);
            }

            SaveMRU();
            return true;
        }

        public static void LoadAllMRU()
        {
            LoadMRU(MRUList);          
        }

        /// <summary>
        /// Clears the settings and writes entries as folder, backslash and name. It stops after the
        /// sixteenth entry, when it returns true; shorter lists write everything and return false.
        /// The in-memory list is not trimmed.
        /// </summary>
        private static bool SaveMRU()
        {
            ClearAllMRU();

            var count = 0;

            foreach (var mru in MRUList)
            {
                MainSettings.MRU.Add(mru.FolderPath + "\\" + mru.FileName);
                count += 1;
                if (count > 15)
                {
                    return true;
                }
            }
            
            return false;
        }
        
        private static void LoadMRU(RadObservableCollection<RecentMRUs> mruList)
        {
            mruList.Clear();

            if (MainSettings.MRU == null)
            {
                MainSettings.MRU = new System.Collections.Specialized.StringCollection();
            }

            var mruValues = MainSettings.MRU;

            foreach (string val in mruValues)
            {
                var mru = new RecentMRUs();
                // Settings store only the path, so the date is set to the time of loading.
                mru.CurrentDate = DateTime.Now;
                mru.FileName = Path.GetFileName(val);
                mru.FolderPath = Path.GetDirectoryName(val);

                mruList.Add(mru);
            }
        }

        public static void ClearAllMRU()
        {
            MainSettings.MRU?.Clear();
        }
    }
}
