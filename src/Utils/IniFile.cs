using System;
using System.Runtime.InteropServices;

namespace MailMigrator.Utils
{
    /// <summary>
    /// Класс для работы с ini-файлами
    /// </summary>
    public class IniFile
    {
        public const string KERNEL32 = "kernel32.dll";

        /// <summary>
        /// Обертка для кернел-функции
        /// </summary>
        /// <param name="AppName">Ключ</param>
        /// <param name="KeyName">Параметр</param>
        /// <param name="Default">Значение по умолчанию</param>
        /// <param name="ReturnedString">Вернуть значение по указателю</param>
        /// <param name="nSize">Длина блока памяти</param>
        /// <param name="FileName">Имя файла</param>
        [DllImport(KERNEL32, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern UInt32 GetPrivateProfileString(
            String AppName,
            String KeyName,
            String Default,
            IntPtr ReturnedString,
            UInt32 nSize,
            String FileName
        );

        public static string GetStringFromIniFile(string Section, string Key, string DefaulValue, string FileName)
        {
            // MAXSIZE counts characters; two bytes each leaves room for UTF-16 text under
            // CharSet.Auto. Longer values are cut to 1023 characters plus the terminator.
            UInt32 MAXSIZE = 1024;
            IntPtr hGlobal = Marshal.AllocHGlobal(((int)MAXSIZE) * 2);

            try
            {
                // The return value is ignored; a missing key or file yields DefaulValue.
                GetPrivateProfileString(Section, Key, DefaulValue, hGlobal, MAXSIZE, FileName);
                // PtrToStringAuto reads with the same character set as the import.
                return Marshal.PtrToStringAuto(hGlobal);
            }
            finally
            {
                // Freed in finally, so an exception cannot leak the buffer.
                Marshal.FreeHGlobal(hGlobal);
            }
        }
    }
}
