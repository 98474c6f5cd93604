using System;
using System.IO;
using System.IO.Compression;

namespace km_updatecom
{
    public static class ZipHelper
    {
        /// <summary>
        /// 清空unzipDir后把zipFile解压到其中，再把解压出的文件覆盖到targetDir；失败时返回false
        /// </summary>
        public static bool UpFileApi(string zipFile, string unzipDir, string targetDir)
        {
            try
            {
                if (Directory.Exists(unzipDir))
                    Directory.Delete(unzipDir, true);
                using (ZipArchive archive = ZipFile.OpenRead(zipFile))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string path = Path.Combine(unzipDir, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        if (entry.Name != "")
                        {
                            entry.ExtractToFile(path, true);
                        }
                    }
                }
                foreach (string file in Directory.GetFiles(unzipDir, "*", SearchOption.AllDirectories))
                {
                    string path = Path.Combine(targetDir, file.Substring(unzipDir.Length).TrimStart('\\', '/'));
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.Copy(file, path, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("解压覆盖异常：" + ex.Message, "");
                return false;
            }
        }
    }
}
