/*
 * Runs a silent update for the kind named by OperType. It reads a download URL from kmjxc.ini and
 * downloads and unpacks the zip through native routines in HttpHelper_un.dll. It then copies each
 * unpacked file over the parent of the program's own folder, keeping a backup of every replaced
 * file. The constructor sets the shared Km_DownParm paths, runs AutoDown directly and ends the
 * process, so the form is never shown. Results go back into kmjxc.ini: success clears the used
 * URL, and a failed unionUpdate can set an error flag.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace km_updatecom
{
    public class Km_DownForm : System.Windows.Forms.Form
	{

        /// <summary>
        /// Bit values passed straight through as the dwFlags argument of the Win32 MoveFileEx call.
        /// </summary>
        internal enum MoveFileFlags
        {
            MOVEFILE_REPLACE_EXISTING = 0x00000001,
            MOVEFILE_COPY_ALLOWED = 0x00000002,
            MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004,
            MOVEFILE_WRITE_THROUGH = 0x00000008
        }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);



        /// <summary>
        /// Native download and unpack routines that take ANSI strings; AutoDown treats a return of
        /// 0 as success and anything else as failure.
        /// </summary>
        [DllImport("HttpHelper_un.dll", CharSet = CharSet.Ansi, SetLastError = false, CallingConvention = CallingConvention.StdCall, EntryPoint = "Download")]
        static extern int Download(string DownUrl, string SaveUrl);

        [DllImport("HttpHelper_un.dll", CharSet = CharSet.Ansi, SetLastError = false, CallingConvention = CallingConvention.StdCall, EntryPoint = "Unzip")]
        static extern int Unzip(string sourceFile, string desFile);

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            //写入日志
            Km_Log.WriteLog(e.Exception.Message, "");
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            //写入日志
            Km_Log.WriteLog((e.ExceptionObject as Exception).Message, "");
        }

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// All work happens in the constructor: paths, one AutoDown run, then Environment.Exit with
        /// the current exit code. Any failure therefore shows up only in the log.
        /// </summary>
        public Km_DownForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            try
            {
                DirectoryInfo d_file = new DirectoryInfo(Application.StartupPath);
                Km_DownParm.DecomFileDir = d_file.FullName + "\\" + Km_DownParm.OperType;
                Km_DownParm.CopyFilePath = d_file.Parent.FullName;
                Km_DownParm.FilePath = d_file.FullName;
                Km_DownParm.IniPath = d_file.Parent.FullName + "\\kmjxc.ini";
                Km_DownParm.FileName = Km_DownParm.OperType + ".zip";
                DirectoryInfo c_file = Directory.CreateDirectory(Km_DownParm.DecomFileDir);
                if (!c_file.Exists)
                {
                    c_file.Create();
                }
                AutoDown();
            }
            catch (Exception ex)
            {
                //写入日志
                Km_Log.WriteLog("下载工具异常" + ex.Message, "");
            }
            System.Environment.Exit(Environment.ExitCode);
        }

        /// <summary>
        /// Returns without work when either helper DLL is missing from the program folder or no URL
        /// is configured for OperType. Any exception inside is logged and ends the run.
        /// </summary>
        public void AutoDown()
        {
            //文件不存在时退出
            if (!File.Exists(Km_DownParm.FilePath + "\\HttpHelper_un.dll"))
            {
                //写入日志
                Km_Log.WriteLog("HttpHelper_un.dll不存在!", "");
                return;
            }
            if (!File.Exists(Km_DownParm.FilePath + "\\StringHelper_un.dll"))
            {
                //写入日志
                Km_Log.WriteLog("StringHelper_un.dll不存在!", "");
                return;
            }
            try
            {
                Km_IniFile ini = new Km_IniFile(Km_DownParm.IniPath);
                String sourceFile = "";
                // Only unionUpdate, adv10Update and zy10Update get a URL; any other OperType
                // leaves it empty and returns below.
                if (Km_DownParm.OperType == "unionUpdate")
                {
                    sourceFile = ini.ReadString("UNIONPAY", "union_downurl", "");
                }
                if (Km_DownParm.OperType == "adv10Update" || Km_DownParm.OperType == "zy10Update")
                {
                    sourceFile = ini.ReadString("UNIONPAY", "union_erpdownurl", "");
                }
                if (String.IsNullOrWhiteSpace(sourceFile)) return;
                // Removes a zip left from an earlier run before downloading again.
                if (File.Exists(Km_DownParm.FilePath + "\\" + Km_DownParm.FileName))
                    File.Delete(Km_DownParm.FilePath + "\\" + Km_DownParm.FileName);

                DirectoryInfo d_file = Directory.CreateDirectory(Km_DownParm.DecomFileDir);
                if (!d_file.Exists)
                {
                    d_file.Create();
                }
                else
                {
                    //清空上次解压的文件，以免旧文件再次被覆盖到安装目录
                    d_file.Delete(true);
                    d_file.Create();
                }
                // The backup folder sits beside the unpack folder and its name is the unpack
                // folder's name plus "bak". It is emptied each run, so it holds only the files
                // replaced by this update.
                d_file = Directory.CreateDirectory(Km_DownParm.DecomFileDir + "bak");
                if (!d_file.Exists)
                {
                    d_file.Create();
                }
                else
                {
                    d_file.Delete(true);
                    d_file.Create();
                }
                //查询是否用本地更新
                string localCtrl = ini.ReadString("UNIONPAY", "union_ctrl", "false");
                int ret = Download(sourceFile, Km_DownParm.FilePath + "\\" + Km_DownParm.FileName);
                if (ret == 0)
                {
                    int iretUnz = Unzip(Km_DownParm.FilePath + "\\" + Km_DownParm.FileName, Km_DownParm.DecomFileDir + "\\");
                    if (iretUnz == 0)
                    {
                        bool isup = true;
                        DirectoryInfo downFiles = new DirectoryInfo(Km_DownParm.DecomFileDir);
                        // Only top-level files are copied; subfolders inside the zip are not
                        // walked.
                        foreach (FileInfo file in downFiles.GetFiles())
                        {
                            string filename = file.Name;
                            string destFileTo= Km_DownParm.CopyFilePath + "\\" + filename;
                            string destFileBak = Km_DownParm.DecomFileDir + "bak\\" + filename;
                            string destFileFrom = Km_DownParm.DecomFileDir + "\\" + filename;

                            bool isbak= true;
                            // An existing target is first moved into the backup folder, replacing
                            // an older backup. If MoveFileEx returns false, the copy is skipped
                            // for that file, the update is marked incomplete, and the loop goes
                            // on.
                            if (File.Exists(destFileTo))
                            {
                                isbak = MoveFileEx(destFileTo, destFileBak, MoveFileFlags.MOVEFILE_REPLACE_EXISTING);
                            }
                            if (isbak)
                            {
                                try
                                {
                                    // If the copy throws, the moved original is put back and the
                                    // exception is rethrown, ending the loop. The outer catch logs
                                    // it, no ini key is changed, and the zip is left in place.
                                    File.Copy(destFileFrom, destFileTo, true);
                                }
                                catch (Exception)
                                {
                                    //覆盖失败时把备份的原文件移回
                                    if (File.Exists(destFileBak))
                                        MoveFileEx(destFileBak, destFileTo, MoveFileFlags.MOVEFILE_REPLACE_EXISTING);
                                    throw;
                                }
                            }
                            else
                            {
                                isup = false;
                                //写入日志
                                Km_Log.WriteLog("文件更新异常:" + destFileTo, "");
                            }
                        }
                        if (File.Exists(Km_DownParm.FilePath + "\\" + Km_DownParm.FileName))
                            File.Delete(Km_DownParm.FilePath + "\\" + Km_DownParm.FileName);
                        // Success clears the stored URL, so the next run finds none and returns
                        // early. unionUpdate also resets its error count, and the other types
                        // record union_erpvision as the downloaded version.
                        if (isup) {
                            if (Km_DownParm.OperType == "unionUpdate")
                            {
                                ini.IniWriteValue("UNIONPAY", "union_ctrlerrnum", "0");
                                ini.IniWriteValue("UNIONPAY", "union_downurl", "");
                            }
                            else
                            {
                                String NewVerCode= ini.ReadString("UNIONPAY", "union_erpvision", "");
                                ini.IniWriteValue("UNIONPAY", "union_erpvisiondown", NewVerCode);
                                ini.IniWriteValue("UNIONPAY", "union_erpdownurl", "");
                            }

                        }
                        else
                        {
                            // A failed update touches the ini only when union_ctrl is "true" and
                            // OperType is unionUpdate, which sets union_ctrlerrnum to 1.
                            if (localCtrl == "true")
                            {
                                if (Km_DownParm.OperType == "unionUpdate")
                                {
                                    ini.IniWriteValue("UNIONPAY", "union_ctrlerrnum", "1");
                                }
                            }
                        }
                    }
                    else
                    {
                        // The same flag rule applies to a failed unpack.
                        if (localCtrl=="true")
                        {
                            if (Km_DownParm.OperType == "unionUpdate")
                            {
                                ini.IniWriteValue("UNIONPAY", "union_ctrlerrnum", "1");
                            }
                        }
                        //写入日志
                        Km_Log.WriteLog(Km_DownParm.OperType + "解压失败!", "");
                    }
                }
                else
                {
                    // The same flag rule applies to a failed download.
                    if (localCtrl == "true")
                    {
                        if (Km_DownParm.OperType == "unionUpdate")
                        {
                            ini.IniWriteValue("UNIONPAY", "union_ctrlerrnum", "1");
                        }
                    }
                    //写入日志
                    Km_Log.WriteLog(Km_DownParm.OperType + "下载失败!", "");
                }
            }
            catch (Exception ex)
            {
                //写入日志
                Km_Log.WriteLog("下载异常" + ex.Message, "");
            }
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
        protected override void Dispose(bool disposing)
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// Km_DownForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(116, 46);
			this.Name = "Km_DownForm";
			this.ShowInTaskbar = false;
			this.Text = "Km_DownForm";
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.ResumeLayout(false);

		}
        #endregion
    }
}
