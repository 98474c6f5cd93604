using System;
using System.IO;

namespace km_updatecom
{
    public static class Km_Log
    {
        private static readonly object locker = new object();

        /// <summary>
        /// 写入日志：程序目录下的 logName.log，logName为空时为 km_updatecom.log
        /// </summary>
        public static void WriteLog(string msg, string logName)
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + (logName == "" ? "km_updatecom" : logName) + ".log";
            lock (locker)
            {
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff   ") + msg + Environment.NewLine);
            }
        }
    }
}
