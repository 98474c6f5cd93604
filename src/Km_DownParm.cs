namespace km_updatecom
{
    /// <summary>
    /// 下载参数
    /// </summary>
    public static class Km_DownParm
    {
        public static string OperType;      //操作类型
        public static string ToolName;      //工具名称
        public static string DecomFileDir;  //安装（覆盖）目录
        public static string FilePath;      //压缩包存放目录
        public static string IniPath;       //kmjxc.ini路径
        public static string FileName;      //压缩包文件名
        public static string DownUrl;       //下载地址
        public static string UpdateVersion; //更新版本
        public static string CopyFilePath;  //ERP程序目录
    }
}
