/*
 * Looks up a program's uninstall command in each user's registry hive and runs it. Before that, it
 * centers the console window and offers to end any running PowerPoint processes. Main calls
 * CenterConsole, then shows one confirmation per POWERPNT process, and then calls UnstallApp.
 * UnstallApp gets the command from GetApps for the display name "MLP_PPT", splits it at the
 * VSTOInstaller.exe path, and runs it through cmd.exe. An empty lookup result only shows a message
 * box.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;

namespace uninstall
{
    class Program
    {

        // Move the window to the middle of the screen.
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            /// <summary>
            /// The fields follow the Win32 RECT order, so sequential layout lets GetWindowRect fill
            /// them directly.
            /// </summary>
            public int left, top, right, bottom;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool GetWindowRect(IntPtr hWnd, out RECT rc);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool MoveWindow(IntPtr hWnd, int x, int y, int w, int h, bool repaint);

        public static void CenterConsole()
        {
            IntPtr hWnd = GetConsoleWindow();
            RECT rc;
            GetWindowRect(hWnd, out rc);

            Screen s = Screen.FromPoint(new Point(rc.left, rc.top));
            // The window is centered inside the screen's working area. For example, a working area
            // with left 0 and width 1920 and a 1000-pixel-wide window give x = 0 + (1920 - 1000) /
            // 2 = 460.
            int x = s.WorkingArea.Left + (s.WorkingArea.Width - (rc.right - rc.left)) / 2;
            int y = s.WorkingArea.Top + (s.WorkingArea.Height - (rc.bottom - rc.top)) / 2;

            // The current width and height are passed back unchanged, so the window is moved but
            // not resized.
            MoveWindow(hWnd, x, y, rc.right - rc.left, rc.bottom - rc.top, true);
        }




        /// <summary>
        /// 获取指定应用程序的卸载命令
        /// </summary>
        /// <returns></returns>
        public static string GetApps(string dn)
        {
            String ReleaseType = null;
            object oDN = null;
            object oUninstallString = null;
            object oReleaseType = null;
            int i = 0;
            // Each subkey of HKEY_USERS is one user hive, and the per-user Uninstall key is read
            // beneath each of them.
            RegistryKey oRK = Registry.Users;
            RegistryKey oKey = null;
            string[] subkeys = oRK.GetSubKeyNames();
            foreach (string subkey in subkeys)
            {

                // An exception for one hive is swallowed, so the search continues with the next
                // hive, and finally closes that hive's Uninstall key.
                try
                {
                    oKey = Registry.Users.OpenSubKey(subkey + @"\Software\Microsoft\Windows\CurrentVersion\Uninstall");

                    if (oKey != null)
                    {
                        string[] thissubkeys = oKey.GetSubKeyNames();
                        foreach (String keyname in thissubkeys)
                        {
                            RegistryKey oiKey = oKey.OpenSubKey(keyname);
                            oDN = oiKey.GetValue("DisplayName");
                            oUninstallString = oiKey.GetValue("UninstallString");
                            oReleaseType = oiKey.GetValue("ReleaseType");
                            oiKey.Close();

                            bool bIgnore = false;
                            // Entries whose ReleaseType is "Security Update" or "Update" are
                            // skipped even if their DisplayName matches.
                            if (oReleaseType != null)
                            {
                                ReleaseType = oReleaseType.ToString();
                                if (ReleaseType == "Security Update" || ReleaseType == "Update")
                                {
                                    bIgnore = true;
                                }
                            }

                            if (!(bIgnore))
                            {
                                // An entry counts only if it has both DisplayName and
                                // UninstallString. The first exact, case-sensitive name match ends
                                // the whole search across all hives.
                                if (oDN != null && oUninstallString != null)
                                 {
                                     if (dn == oDN.ToString())
                                     {
                                         return oUninstallString.ToString();
                                     }
                                     i++;
                                 }
                                
                            }
                        }
                    }
                }
                catch (Exception itemEx)
                {
                }
                finally
                {
                    if (oKey != null)
                        oKey.Close();
                }
            }
            if (oKey != null)
                oKey.Close();
            // An empty string means no matching entry was found in any hive.
            return ("");
        }

        public static Boolean UnstallApp(string cmd)
        {
           
            string rls = "";
            try
            {
                // A failed lookup leaves rls empty, which is handled the same as a missing entry.
                rls=GetApps("MLP_PPT");
            }catch
            {

            }

            if (rls == "")
            {
                MessageBox.Show("Uninstalled, if not, please uninstall in control panel.已卸载，如仍提示未卸载，请从控制面板中卸载。");
            }
            else
            {
                // The command is split just after VSTOInstaller.exe. For example,
                // "C:\x\VSTOInstaller.exe /Uninstall a.vsto" gives the path
                // "C:\x\VSTOInstaller.exe" and the arguments " /Uninstall a.vsto".
                string path =rls.Substring(0, rls.IndexOf("VSTOInstaller.exe") + "VSTOInstaller.exe".Length);
                string para = rls.Substring(rls.IndexOf("VSTOInstaller.exe") + "VSTOInstaller.exe".Length, rls.Length - path.Length);

                Process extProcess = new Process();
                extProcess.StartInfo.FileName = "cmd.exe";
                extProcess.StartInfo.UseShellExecute = false;
                extProcess.StartInfo.RedirectStandardInput = false;
                // The path is quoted so that cmd.exe treats a path containing spaces as a single
                // program name.
                extProcess.StartInfo.Arguments = "/c \""+path+ "\" " + para;
                extProcess.StartInfo.RedirectStandardOutput = true;
                extProcess.StartInfo.CreateNoWindow = true;
                extProcess.Start();
                // The call blocks until the uninstaller finishes, so the program exits only after
                // it is done.
                extProcess.WaitForExit();
                extProcess.Close();
            }
            // The method returns true whether or not an entry was found.
            return true;
        }

        

        static void Main(string[] args)
        {
            // A failure to center the window is ignored and does not stop the uninstall.
            try
            {
                CenterConsole();
            }
            catch { }
            // Each running POWERPNT instance gets its own prompt. Choosing Cancel on any of them
            // ends the program without uninstalling.
            foreach (System.Diagnostics.Process superProcess in System.Diagnostics.Process.GetProcessesByName("POWERPNT"))
            {
                if (superProcess.ProcessName == "POWERPNT")
                {

                    if (MessageBox.Show ("Uninstall will kill Powerpoint process(卸载将杀掉Powerpoint进程)","Warning",MessageBoxButtons.OKCancel )==DialogResult.OK)
                        superProcess.Kill();
                    else
                        return;
                }
            }

           
                UnstallApp("MLP_PPT");
        }
    }

}
