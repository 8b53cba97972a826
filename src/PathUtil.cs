/*
 * Path rules shared by the transfer, send and size code: names typed by the user must stay
 * relative (no drive, no absolute path, no ".."), a selected folder is sent under its own name,
 * and links are never followed.
 */
using System;
using System.IO;

namespace LanTransfer
{
    public static class PathUtil
    {
        /// <summary>
        /// Checks a relative folder path such as "备份/2024"; returns it with forward slashes and
        /// no outer slashes, and "" for empty input. On a bad path err says why and "" is returned.
        /// </summary>
        public static string NormalizeRelative(string rel, out string err)
        {
            err = "";
            string s = (rel ?? "").Trim().Replace('\\', '/');
            if (s.Length == 0) return "";
            if (s.StartsWith("/") || s.Contains(":")) { err = "只能填相对名称，不能用盘符或绝对路径：" + rel; return ""; }
            string[] segs = s.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string seg in segs)
            {
                string bad;
                SafeLeafName(seg, out bad);
                if (bad != "") { err = bad; return ""; }
            }
            return string.Join("/", segs);
        }

        /// <summary>
        /// A single file or folder name; returns it trimmed, or "" with the reason in bad.
        /// </summary>
        public static string SafeLeafName(string name, out string bad)
        {
            bad = "";
            string n = (name ?? "").Trim();
            if (n.Length == 0) { bad = "名称不能为空"; return ""; }
            if (n == "." || n == "..") { bad = "名称不能是「.」或「..」"; return ""; }
            if (n.IndexOfAny(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) >= 0 || n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            { bad = "名称不能包含 \\ / : * ? \" < > | 等字符：" + n; return ""; }
            return n;
        }

        /// <summary>Symbolic links and junctions; a path that can't be read counts as not a link.</summary>
        public static bool IsReparsePoint(string path)
        {
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch { return false; }
        }

        /// <summary>The name a selected folder keeps at the target: "D:\照片\" gives "照片", "D:\" gives "D".</summary>
        public static string RootName(string path)
        {
            string p = (path ?? "").TrimEnd('\\', '/');
            string n = Path.GetFileName(p);
            if (string.IsNullOrEmpty(n)) n = p.Replace(":", "").Trim('\\', '/');
            return n.Length == 0 ? "root" : n;
        }
    }
}
