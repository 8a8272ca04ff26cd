/*
 * Reads a serial number from sn.ini two folders above the executable's folder, initializes
 * CysUvcLib with it, then runs the main form. LibInit runs before the form opens, and LibRelease
 * runs only after Application.Run returns.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace CallBackMode
{
    static class Program
    {
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileStringW(string wszSection, string wszKey, string defaultReturn, StringBuilder wszValue, int size, string wszPath);

        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern int WritePrivateProfileStringW(string wszSection, string wszKey, string wszValue, string wszPath);

        private static void INIReadString(string wszPath, string wszSection, string wszKey, StringBuilder wszValue)
        {
            // At most 100 characters, terminator included, are copied; a missing key yields the
            // default "-9999".
            GetPrivateProfileStringW(wszSection, wszKey, "-9999", wszValue, 100, wszPath);
        }

        private static uint INIReadLong(string wszPath, string wszSection, string wszKey)
        {
            StringBuilder sbValue = new StringBuilder(100);
            INIReadString(wszPath, wszSection, wszKey, sbValue);
            String data = sbValue.ToString();
            // Throws on empty, non-numeric or out-of-range text, so the "-9999" default for a
            // missing key also throws here.
            uint uRet = UInt32.Parse(data);
            sbValue.Clear();
            return uRet;
        }

        [STAThread]
        static void Main()
        {
            uint sn = 0;
            string configPath = Application.StartupPath; //..\examples\bin
            string examplePath = Path.GetDirectoryName(configPath);//..\examples
            string sdkPath = Path.GetDirectoryName(examplePath);//..  sdk path
            sn = INIReadLong(sdkPath + "\\" + "sn.ini", "sn", "sn");
            CysUvcLib.LibInit(sn);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());

            // Reached only once the main form has closed and the message loop has ended.
            CysUvcLib.LibRelease();
        }
    }
}
