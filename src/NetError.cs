/*
 * Turns raw error text into short user-facing advice by testing for substrings in a fixed order;
 * the first match wins. Tests mix Win32 codes, English phrases and Chinese system phrases, and the
 * English ones run on a lowercased copy. Text that matches nothing is returned trimmed.
 */
using System;

namespace LanTransfer
{
    // turn raw exception text into something a normal person can act on
    public static class NetError
    {
        /// <summary>
        /// A null exception gives the generic unknown-error text.
        /// </summary>
        public static string Friendly(Exception ex)
        {
            if (ex == null)
            {
                return "未知错误";
            }

            return Friendly(ex.Message);
        }

        public static string Friendly(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return "未知错误";
            }

            string s = raw;
            string low = s.ToLower();
            // Codes are matched as plain substrings, so any message containing "1219" lands here,
            // even if the number appears for another reason.
            if (s.Contains("1219") || low.Contains("multiple connections") || s.Contains("多重连接"))
            {
                return "已有其它账号连着这台机器，已自动清理重试；若仍失败，请断开旧连接或重启后再试。";
            }

            if (s.Contains("1326") || low.Contains("login failure") || low.Contains("登录失败"))
            {
                return "用户名或密码不正确，请重新输入。";
            }

            if (s.Contains("1327") || low.Contains("account restricted"))
            {
                return "账号被限制，无法登录，请检查对方账号权限。";
            }

            // The trailing space keeps "53 " and "51 " from matching numbers such as 530 or 510.
            if (s.Contains("53 ") || s.Contains("51 ") || low.Contains("network path not found") || low.Contains("找不到网络路径"))
            {
                return "找不到对方机器：IP 不对、不在同一网段，或对方已关机、防火墙拦截。";
            }

            if (low.Contains("timeout") || low.Contains("timed out"))
            {
                return "连接超时：对方没响应，可能是关机、防火墙拦截或链路太差。";
            }

            if (low.Contains("refused") || low.Contains("拒绝连接"))
            {
                return "对方端口拒绝连接：对应服务没开，或端口被防火墙拦截。";
            }

            if (s.Contains("401") || s.Contains("403") || low.Contains("unauthorized") || low.Contains("forbidden"))
            {
                return "认证失败：账号密码或访问权限不对。";
            }

            // This broad "not found" test comes after the network-path test above, so the more
            // specific path wording wins when both appear.
            if (low.Contains("not found") || s.Contains("404"))
            {
                return "远端路径不存在。";
            }

            if (low.Contains("broken pipe") || low.Contains("connection reset"))
            {
                return "连接被中断：链路不稳定或对方主动断开，可重试。";
            }

            if (s.Contains("0x00000005") || low.Contains("access is denied") || s.Contains("拒绝访问"))
            {
                return "访问被拒绝：当前账号在目标机上没有写入权限（可能是只读共享、仅来宾模式或账号受限）。";
            }

            if (s.Contains("67 ") || low.Contains("network name cannot be found") || low.Contains("找不到网络名"))
            {
                return "对方共享名不存在：该共享可能已被关闭，或共享名填写有误。";
            }

            return s.Trim();
        }
    }
}
