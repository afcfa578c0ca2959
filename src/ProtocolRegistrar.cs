/*
 * Writes the per-user registry entries for the custom link scheme on every start, pointing its
 * open command at the running executable with the link as a quoted argument. Any failure is logged
 * and otherwise ignored.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;

namespace BrivoDor.Win7
{
    /// <summary>
    /// 用户级(HKCU)注册 nordelix:// 协议,使浏览器里点共享链接可直接唤起客户端。
    /// 注册失败不影响主功能(.exe 参数转发仍可用)。
    /// </summary>
    internal static class ProtocolRegistrar
    {
        public static void RegisterBestEffort()
        {
            try
            {
                var exe = Process.GetCurrentProcess().MainModule.FileName;
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\nordelix\shell\open\command"))
                {
                    if (key == null) return;
                    // The quoted "%1" is the argument whose quotes FirstUrl and NormalizeUrl strip
                    // off later.
                    key.SetValue("", "\"" + exe + "\" \"%1\"");
                }
                using (var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\nordelix"))
                {
                    if (root == null) return;
                    root.SetValue("", "URL:小统智学短链");
                    root.SetValue("URL Protocol", "");
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("register nordelix scheme: " + ex.Message);
            }
        }
    }
}
