using System.Collections.Generic;

namespace km_updatecom
{
    /// <summary>
    /// 更新服务返回的信息
    /// </summary>
    public class Filestr
    {
        public string ResultCode { get; set; }
        public string ResultMsg { get; set; }
        public List<FileProduct> file { get; set; }
    }

    public class FileProduct
    {
        public string file_url { get; set; }
        public string Version_no { get; set; }
    }
}
