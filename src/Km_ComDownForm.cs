/*
 * Downloads a tool package as a zip and unpacks it over the program folder, showing progress and
 * messages in a small window. The constructor fills the shared Km_DownParm paths and at once
 * starts a background thread that runs AutoDown; the button runs the same thread body again when
 * no run is marked busy. AutoDown gets the package URL through GetUpdateInfo and calls
 * DownloadFile up to four times. It then passes the zip to ZipHelper.UpFileApi and exits the
 * application after a successful unpack. Code on the worker thread reports through SetProgressBar
 * and ShowInfo, which both marshal onto the UI thread with Invoke.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Net;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace km_updatecom
{
    public class Km_ComDownForm : System.Windows.Forms.Form
	{


        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr FindWindow(string strClass, string strWindow);


     
        /// <summary>
        /// Delegate shape that lets SetProgressBar call itself again on the UI thread.
        /// </summary>
        private delegate void SetPos(int ipos);   //代理，用于修改进度条
        /// <summary>
        /// Checked by DownloadFile before each received block is written; a true value ends that
        /// download with false. DownloadFile clears it when it starts.
        /// </summary>
        private bool Stop = false;
        /// <summary>
        /// When called off the UI thread, it re-enters itself through Invoke, which blocks until
        /// the UI thread has set the value. Callers in this class only pass values from 0 to 100,
        /// the bar's default range.
        /// </summary>
        private void SetProgressBar(int ipos)    //以下语句用于实现进度条的跨线程访问
        {
            if (this.InvokeRequired)
            {
                SetPos setpos = new SetPos(SetProgressBar); //用于关联代理
                this.Invoke(setpos, new object[] { ipos });
            }
            else
            {
                this.progressBar1.Value = ipos;
            }
        }


        /// <summary>
        /// Writes only the exception message to the log; the stack trace is not recorded.
        /// </summary>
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
        /// <summary>
        /// True while a download thread is pending or running. It is set before the thread starts
        /// and cleared by the thread after AutoDown returns, so the button refuses a second run in
        /// between.
        /// </summary>
        bool Executing = false;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button button6;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.ProgressBar progressBar1;

        /// <summary>
        /// Sets up the shared paths and starts the first download at once, so the window opens
        /// already busy.
        /// </summary>
        public Km_ComDownForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            Control.CheckForIllegalCrossThreadCalls = false;
            //捕获进程中的未知异常
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            Km_DownParm.DecomFileDir = AppDomain.CurrentDomain.BaseDirectory;
            // Drops the last character whenever the path contains a backslash anywhere, e.g.
            // C:\App\ becomes C:\App. AutoDown uses this folder as the overwrite target.
            if (Km_DownParm.DecomFileDir.LastIndexOf('\\') >= 0)
            {
                Km_DownParm.DecomFileDir = Km_DownParm.DecomFileDir.Substring(0, Km_DownParm.DecomFileDir.Length - 1);
            }
            // The zip is saved in this folder and unpacked into a subfolder named after ToolName.
            Km_DownParm.FilePath = AppDomain.CurrentDomain.BaseDirectory + "comdown";
            Km_DownParm.IniPath = AppDomain.CurrentDomain.BaseDirectory + "kmjxc.ini";
            // ToolName is read here, so it has to be filled in before the form is constructed.
            Km_DownParm.FileName = Km_DownParm.ToolName + ".zip";
            DirectoryInfo c_file = Directory.CreateDirectory(Km_DownParm.FilePath);
            if (!c_file.Exists)
            {
                c_file.Create();
            }
            c_file = Directory.CreateDirectory(Km_DownParm.DecomFileDir);
            if (!c_file.Exists)
            {
                c_file.Create();
            }
            if (Executing)
            {
                MessageBox.Show("正在执行中请稍后！", "提示信息");
                return;
            }
            // The thread body marks the form busy and clears the flag after AutoDown. On success,
            // AutoDown has already called Application.Exit by then.
            Thread downThread = new Thread(delegate ()
            {
                Executing = true;
                //自动下载
                AutoDown();
                Executing = false;
            });
            // Background thread, so it does not keep the process alive after the message loop
            // ends.
            downThread.IsBackground = true;
            Executing = true;    //线程启动前即置忙，防止连续点击时重复下载
            downThread.Start();
        }

        /// <summary>
        /// Manual retry: runs the same worker as the constructor and refuses while a run is marked
        /// busy.
        /// </summary>
        private void button6_Click(object sender, EventArgs e)
        {
            if (Executing)
            {
                MessageBox.Show("正在执行中请稍后！", "提示信息");
                return;
            }
            Thread downThread = new Thread(delegate ()
            {
                Executing = true;
                AutoDown();
                Executing = false;
            });
            downThread.IsBackground = true;
            Executing = true;    //线程启动前即置忙，防止连续点击时重复下载
            downThread.Start();
          
        }



        /// <summary>
        /// Runs one full update: look up the URL, download with retries, then unpack and overwrite.
        /// It returns quietly when no URL was found, after four failed downloads, or after a failed
        /// unpack. On success it shows a message box and calls Application.Exit.
        /// </summary>
        public void AutoDown()
        {
            //安装文件存放路径
            String rootPath = Km_DownParm.DecomFileDir;
            //下载压缩包解压后更新文件目录
            String decomFilePath = Km_DownParm.FilePath + "\\" + Km_DownParm.ToolName;
            //安装压缩包存放路径
            String downFilePath = Km_DownParm.FilePath + "\\" + Km_DownParm.FileName;
     
            // Counts failed downloads; the loop stops when the count reaches 4, so DownloadFile is
            // tried at most four times (counts 0 to 3).
            int Iretry = 0;
            Boolean bUnZipUpdate = false;
            //获取下载包的网络地址
            GetUpdateInfo();
            // The lookup's success is judged from DownUrl, which GetUpdateInfo empties first and
            // fills only from a valid reply.
            if (Km_DownParm.DownUrl != "")
            {
                do
                {
                    if (DownloadFile(Km_DownParm.DownUrl, Km_DownParm.FilePath))
                    {
                        SetProgressBar(75);
                        ShowInfo("2.正在解压......");
                        ShowInfo("  压缩包路径：" + downFilePath);
                        ShowInfo("  解压路径：" + decomFilePath);
                        ShowInfo("  覆盖路径：" + rootPath);
                        // UpFileApi gets the zip, the folder to unpack into, and the folder to
                        // overwrite. A false result ends the run without another download attempt.
                        if (!ZipHelper.UpFileApi(downFilePath, decomFilePath, rootPath))
                        {
                            bUnZipUpdate = false;
                            ShowInfo("  解压覆盖失败！请检查ERP程序或工具都是否已有退出！");

                        }
                        else
                        {
                            bUnZipUpdate = true;
                            ShowInfo("  解压完成！");
                        }
                        //删除已解压的压缩包，以免下次被当作未下载完的文件续传
                        File.Delete(downFilePath);
                        if (!bUnZipUpdate)
                        {
                            break;
                        }


                        SetProgressBar(100);
                        ShowInfo(Km_DownParm.ToolName + "下载成功！");
                         // The message box blocks the worker thread until it is dismissed; only
                         // then does the application exit.
                         MessageBox.Show(Km_DownParm.ToolName + "下载成功!", "提示信息");
                        Application.Exit();
                        return;

                    }
                    else
                    {
                        Iretry = Iretry + 1;
                    }
                } while (Iretry < 4);
            }
        }
        //下载文件
        private bool DownloadFile(string sourceFile, string desFile)
        {
            // desFile arrives as a folder, and the zip is written to desFile\FileName. Returns
            // true only when the whole response body was copied. Any exception, a zero length from
            // GetHttpLength, or a stop request gives false.
            bool flag = false;
            long SPosition = 0;
            //定义一个FileStream对象，用来保存下载文件
            FileStream fs = null;
            Stream ns = null;
            ShowInfo("1.开始下载......");
            Stop = false;
            
            //创建目录
            DirectoryInfo c_file = Directory.CreateDirectory(desFile);
            if (!c_file.Exists)
            {
                c_file.Create();
            }
            // Keeps the folder path before desFile becomes the full zip path; the cleanup below
            // needs it.
            string filepath = desFile;
            String defaultFileName = Km_DownParm.FileName;
            if (desFile.EndsWith("\\"))
            {
                desFile = desFile + defaultFileName;
            }
            else
            {
                desFile = desFile + "\\" + defaultFileName;
            }
            //删除存放压缩文件的目录中其他文件
            try
            {
                // Deletes every file in the folder except the zip itself, so a partial zip
                // survives to be resumed. Deletion errors are swallowed and the download goes on.
                List<string> fileList = Directory.GetFiles(filepath).ToList();
                for (int i = 0; i < fileList.Count; i++)
                {
                    string fileFullPath = fileList[i];
                    if (fileFullPath != desFile)
                    { File.Delete(fileFullPath); }
                }
            }
            catch (Exception ex)
            {

            }
            try
            {
                // A failed HEAD request, a non-200 status or a zero Content-Length all come back
                // as 0 and stop the download here.
                long FileLength = GetHttpLength(sourceFile); //获得要下载的文件长度
                if (FileLength==0)
                {
                    ShowInfo("  文件请求长度是0无法下载");
                    return false;
                }
                // A partial file shorter than the server's length is continued from its end; one
                // at least as long is recreated empty. Example: 4000 bytes on disk of a 10000-byte
                // file means requesting from byte 4000 on.
                if (File.Exists(desFile))
                {
                    //打开要下载的文件
                    fs = File.OpenWrite(desFile);
                    SPosition = fs.Length;
                    //跳到已经下载的文件末尾
                    if (SPosition >= FileLength)
                    {
                        fs.Close();
                        File.Delete(desFile);
                        //重新创建文件
                        fs = new FileStream(desFile, FileMode.Create);
                        SPosition = 0;
                    }
                    else
                    {
                        // OpenWrite starts at position 0, so seeking SPosition from Current lands
                        // at the end of the existing data, where new bytes are appended.
                        fs.Seek(SPosition, SeekOrigin.Current);
                    }
                }
                else
                {
                    //打开要下载的文件
                    fs = new FileStream(desFile, FileMode.Create); //创建一个新文件
                    SPosition = 0;
                }
                HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(sourceFile);
                Uri uri = new Uri(sourceFile);
                // The validation callback is a process-wide ServicePointManager setting, so it
                // stays in force for every later HTTPS request in the process.
                if (uri.AbsoluteUri.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                { ServicePointManager.ServerCertificateValidationCallback = CheckValidationResult; }
                httpRequest.ProtocolVersion = HttpVersion.Version11;      //  默认HTTP1.0 改为1.1
                // Set before GetResponse so the TLS handshake may use TLS 1.0, 1.1 or 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // Requests only the bytes from SPosition onward, which is what makes resuming
                // work; with SPosition 0 the whole file is requested.
                httpRequest.AddRange("bytes", SPosition, FileLength);//设置HTTP下载起始位置和结束位置
                ns = httpRequest.GetResponse().GetResponseStream();
                byte[] btArray = new byte[512];//每次拷贝512字节
                int contentSize = ns.Read(btArray, 0, btArray.Length);
                long currPosition = SPosition;

                while (contentSize > 0)
                {
                    if (Stop)
                    {
                        ShowInfo("手工暂停!");
                        return false;
                    }

                    currPosition += contentSize;
                    // Percent is the fraction rounded to two places times 100, e.g. 2500 of 10000
                    // bytes gives 0.25, so 25. Once it rounds to 100 (e.g. 9960 of 10000 gives
                    // 1.00), the bar is held at 98 and set to 100 only after the loop ends.
                    // Anything above 100 is capped at 100.
                    if (Convert.ToInt32((100 * Math.Round((currPosition * 1.0) / (FileLength * 1.0), 2))) == 100)
                    {
                        SetProgressBar(98);
                    }
                    else
                    {
                        if (Convert.ToInt32((100 * Math.Round((currPosition * 1.0) / (FileLength * 1.0), 2))) > 100)
                        {
                            SetProgressBar(100);
                        }
                        else {
                            SetProgressBar(Convert.ToInt32((100 * Math.Round((currPosition * 1.0) / (FileLength * 1.0), 2))));
                        }
                    }
                    fs.Write(btArray, 0, contentSize);
                    contentSize = ns.Read(btArray, 0, btArray.Length);
                }
                SetProgressBar(100);
                ShowInfo("  下载完成！");
                flag = true;
            }
            catch (Exception ex)
            {
                // The exception is only reported. Streams are closed in finally and the partial
                // file stays on disk, so the next attempt resumes from it.
                ShowInfo("  下载文件时异常：" + ex.Message);

            }
            finally
            {
                //转换完毕后关闭上面读取流
                if (ns != null)
                {
                    ns.Close();
                    ns.Dispose();
                }
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
            return flag;
        }
        /// <summary>
        /// Asks for the file size with a HEAD request and a 5-second timeout. Returns the
        /// Content-Length only for a 200 reply, and 0 for any other status or a WebException. Other
        /// exception types propagate to DownloadFile's catch.
        /// </summary>
        private static long GetHttpLength(string url)
        {
            long length = 0;
            try
            {
                //创建get请求
                Uri uri  = new Uri(url);
              
                HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.CreateDefault(uri);

                if (uri.AbsoluteUri.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                { ServicePointManager.ServerCertificateValidationCallback = CheckValidationResult; }
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                httpRequest.ProtocolVersion = HttpVersion.Version11;      //  默认HTTP1.0 改为1.1
                httpRequest.Method = "HEAD";
                httpRequest.Timeout = 5000;
                HttpWebResponse httpResponse = (HttpWebResponse)httpRequest.GetResponse();
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    length = httpResponse.ContentLength;
                }

                httpResponse.Close();
                return length;
            }
            catch (WebException ex)
            {
                Km_Log.WriteLog("获取文件长度时异常：" + ex.Message,"");
                return 0;
            }
        }



        //消息处理器
        public void ShowInfo(String msg)
        {
            // Re-runs itself on the UI thread through a blocking Invoke, so the worker's messages
            // appear in the order it sends them.
            if (this.InvokeRequired)    //跨线程访问文本框，同进度条
            {
                this.Invoke(new Action<String>(ShowInfo), new object[] { msg });
                return;
            }
            // Each line gets a millisecond timestamp and is also passed to Km_Log.WriteLog.
            textBox1.Text += DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff   ") + msg + "\r\n";
            Km_Log.WriteLog(msg, "");
        }
        /// <summary>
        /// Looks up the download URL for OperType from the update web service and stores it, with
        /// its version, in Km_DownParm. Returns true only when a URL was found.
        /// </summary>
        private bool GetUpdateInfo()
        {
            String strResult = "";
            string creUrl = "http://oss.updates.example/weixinjishufuWS/OSSService.asmx/GetProductUpdateToolUrl?file_name=" + Km_DownParm.OperType;
            // Km_HttpHelper reports a failure by filling strResult; the reply body is parsed only
            // when strResult stays empty.
            String result=Km_HttpHelper.SendRequest(creUrl, ref strResult);
            Km_DownParm.DownUrl = "";
            if (strResult != "")
            {
                ShowInfo("获取"+ Km_DownParm.ToolName + "下载信息:" + strResult);
            }
            else 
            {
                // A null result from the deserializer is handled, and ResultCode must be exactly
                // "1" for the file list to be read.
                Filestr updateInfo = JsonConvert.DeserializeObject<Filestr>(result);
                if (updateInfo != null && updateInfo.ResultCode == "1")
                {

                    if (updateInfo != null && updateInfo.file.Count() > 0)
                    {
                        // Each entry overwrites the previous one, so with several entries the last
                        // one's URL and version are kept.
                        foreach (FileProduct product in updateInfo.file)
                        {
                            Km_DownParm.DownUrl = product.file_url;
                            Km_DownParm.UpdateVersion = product.Version_no;

                        }
                    }
                    else
                    {
                        Km_DownParm.DownUrl = "";
                    }
                    if (Km_DownParm.DownUrl == "")
                    {
                        MessageBox.Show("没有获取" + Km_DownParm.ToolName + "信息!", "提示信息");
                        ShowInfo("没有获取" + Km_DownParm.ToolName + "信息!");
                        return false;
                    }
                    return true;

                }
                else
                {
                    ShowInfo("获取" + Km_DownParm.ToolName + ":" + (updateInfo != null ? updateInfo.ResultMsg : ""));
                    return false;
                }

            }

            return false;
        }

        /// <summary>
        /// Closing the window ends the application even while a download runs. The worker is a
        /// background thread and does not hold the process open.
        /// </summary>
        private void Km_ComDownForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            Application.Exit();
        }
        /// <summary>
        /// Starts a program without the shell, with standard input and output redirected, and
        /// returns 1 right after Start without waiting. "min" or "max" picks that window style, any
        /// other non-empty value asks for a hidden window, and an empty one leaves the default.
        /// </summary>
        public static int RunExeByProcess(string exePath, string argument = "", string windowstyle = "")
        {
            Process process = new Process(); //创建进程对象
            process.StartInfo.FileName = exePath;
            process.StartInfo.Arguments = argument;        //这里是参数 
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardInput = true;
            if (windowstyle != "")
            {
                if (windowstyle == "min")
                {
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                }
                else if (windowstyle == "max")
                {
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Maximized;
                }
                else
                {
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                }
            }

            process.Start();//启动线程
            process.StandardInput.AutoFlush = true;
            return 1;
        }
        /// <summary>
        /// 验证服务器证书的回调。仅在证书没有错误时接受远程证书。
        /// </summary>
        public static bool CheckValidationResult(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None; //仅接受有效证书
        }


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.button6 = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // button6
            // 
            this.button6.Location = new System.Drawing.Point(174, 317);
            this.button6.Name = "button6";
            this.button6.Size = new System.Drawing.Size(133, 39);
            this.button6.TabIndex = 15;
            this.button6.Text = "下载";
            this.button6.UseVisualStyleBackColor = true;
            this.button6.Click += new System.EventHandler(this.button6_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.textBox1);
            this.groupBox1.Location = new System.Drawing.Point(12, 100);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(468, 204);
            this.groupBox1.TabIndex = 14;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "提示信息";
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(6, 17);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBox1.Size = new System.Drawing.Size(456, 181);
            this.textBox1.TabIndex = 7;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.progressBar1);
            this.groupBox2.Location = new System.Drawing.Point(12, 22);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(469, 61);
            this.groupBox2.TabIndex = 16;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "操作进度";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(8, 24);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(451, 23);
            this.progressBar1.TabIndex = 0;
            // 
            // Km_ComDownForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 372);
            this.Controls.Add(this.button6);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBox2);
            this.MaximizeBox = false;
            this.Name = "Km_ComDownForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "通用工具下载";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Km_ComDownForm_FormClosed);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
