using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace km_updatecom
{
    /// <summary>
    /// ini文件读写
    /// </summary>
    public class Km_IniFile
    {
        private string iniPath;

        public Km_IniFile(string path)
        {
            iniPath = path;
        }

        public string ReadString(string section, string key, string defValue)
        {
            List<string> lines = ReadLines();
            int end;
            int i = FindKey(lines, section, key, out end);
            if (i < 0) return defValue;
            return lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
        }

        //写入key，文件中其他行保持不变
        public void IniWriteValue(string section, string key, string value)
        {
            List<string> lines = ReadLines();
            int end;
            int i = FindKey(lines, section, key, out end);
            if (i >= 0)
            {
                lines[i] = key + "=" + value;
            }
            else if (end >= 0)
            {
                lines.Insert(end, key + "=" + value);
            }
            else
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            File.WriteAllBytes(iniPath, Encoding.Default.GetBytes(string.Join(Environment.NewLine, lines) + Environment.NewLine));
        }

        private List<string> ReadLines()
        {
            return File.Exists(iniPath) ? File.ReadAllLines(iniPath, Encoding.Default).ToList() : new List<string>();
        }

        //返回section中key所在行，没有时返回-1；end为section最后一个非空行之后的位置，没有section时为-1
        private static int FindKey(List<string> lines, string section, string key, out int end)
        {
            end = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string s = lines[i].Trim();
                if (s.StartsWith("[") && s.EndsWith("]"))
                {
                    inSection = string.Equals(s.Substring(1, s.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection) end = i + 1;
                }
                else if (inSection && s != "")
                {
                    int eq = s.IndexOf('=');
                    if (eq > 0 && string.Equals(s.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) return i;
                    end = i + 1;
                }
            }
            return -1;
        }
    }
}
