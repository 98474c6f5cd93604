using System;
using System.Windows.Forms;

namespace km_updatecom
{
    static class Program
    {
        /// <summary>
        /// km_updatecom.exe 操作类型 [工具名称]
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 0) return;
            Km_DownParm.OperType = args[0];
            Km_DownParm.ToolName = args.Length > 1 ? args[1] : args[0];
            Application.EnableVisualStyles();
            if (Km_DownParm.OperType == "unionUpdate" || Km_DownParm.OperType == "adv10Update" || Km_DownParm.OperType == "zy10Update")
            {
                Application.Run(new Km_DownForm());
            }
            else
            {
                Application.Run(new Km_ComDownForm());
            }
        }
    }
}
