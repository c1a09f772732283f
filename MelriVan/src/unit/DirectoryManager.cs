/*
 * Builds the application's folder tree under the user's roaming application-data folder and
 * exposes the resulting paths as static properties. Init creates the project folder and its log,
 * software and firmware subfolders when they are missing, and prunes old log files on every run.
 * Other code, such as the FTP downloads, reads these properties, so Init must run first; until
 * then they are null.
 */
using System;
using System.IO;

namespace MelriVan.unit
{
    public class DirectoryManager
    {
        #region Property

        private static string dataPath { get; set; }
        public static string ProjectPath { get; set; }
        public static string LogPath { get; set; }
        public static string SoftwarePath { get; set; }
        public static string FirmwarePath { get; set; }

        #endregion

        #region Method

        public static void Init()
        {
            //初始化目录信息
            dataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            ProjectPath = dataPath + @"\Northwind";
            DirectoryInfo di = new DirectoryInfo(ProjectPath);
            if (!di.Exists)
            {
                di.Create();
            }
            LogPath = ProjectPath + @"\log";
            di = new DirectoryInfo(LogPath);
            if (!di.Exists)
            {
                di.Create();
            }
            //删除log文件
            if (di.Exists)
            {
                foreach (FileInfo file in di.GetFiles())
                {
                    if (file.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only files with a .log extension, compared case-insensitively, are
                        // deleted, and only when last written more than seven days ago: a file
                        // written eight days ago is removed, while one written exactly seven days
                        // ago stays.
                        if ((DateTime.Now - file.LastWriteTime).TotalDays > 7)
                        {
                            file.Delete();
                        }
                    }
                }
            }
            SoftwarePath = ProjectPath + @"\software";
            di = new DirectoryInfo(SoftwarePath);
            if (!di.Exists)
            {
                di.Create();
            }
            FirmwarePath = ProjectPath + @"\firmware";
            di = new DirectoryInfo(FirmwarePath);
            if (!di.Exists)
            {
                di.Create();
            }
        }

        #endregion
    }
}
