using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace System_Lib
{
    /// <summary>
    /// Хэш ГОСТ Р 34.11-94 через внешнюю программу RHash (папка RHash64 или RHash32 рядом со сборкой).
    /// Данные передаются через файл rhash_in.txt, ответ читается из rhash_out.txt
    /// (те же имена, что и в Jacarta_Bridge.RHASH_IN_FILE / RHASH_OUT_FILE).
    /// </summary>
    public static class RHash
    {
        public static string RHASH_IN_FILE = "rhash_in.txt";
        public static string RHASH_OUT_FILE = "rhash_out.txt";
        public static string RHASH32_FOLDER = "RHash32";
        public static string RHASH64_FOLDER = "RHash64";
        public static string RHASH_EXE_FILE = "rhash.exe";

        /// <summary>
        /// Хэш данных в виде шестнадцатеричной строки; пустая строка при ошибке.
        /// cryptoPro: параметры КриптоПро (как Gost3411CryptoServiceProvider), иначе тестовые параметры ГОСТ.
        /// </summary>
        public static string runRHash(byte[] data, bool cryptoPro)
        {
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string inFile = Path.Combine(dir, RHASH_IN_FILE);
            string outFile = Path.Combine(dir, RHASH_OUT_FILE);
            string exe = Path.Combine(dir, Environment.Is64BitProcess ? RHASH64_FOLDER : RHASH32_FOLDER, RHASH_EXE_FILE);
            try
            {
                File.WriteAllBytes(inFile, data);
                File.Delete(outFile);

                ProcessStartInfo psi = new ProcessStartInfo(exe,
                    (cryptoPro ? "--gost94-cryptopro" : "--gost94") + " -o \"" + outFile + "\" \"" + inFile + "\"");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (Process proc = Process.Start(psi))
                {
                    proc.WaitForExit();
                    if (proc.ExitCode != 0 || !File.Exists(outFile))
                        return "";
                }

                // строка ответа: "<хэш>  <имя файла>"
                string line = File.ReadAllText(outFile).Trim();
                string hex = line.Split(' ')[0];
                return hex.Length == 64 ? hex : "";
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                File.Delete(inFile);
                File.Delete(outFile);
            }
        }

        /// <summary>
        /// Шестнадцатеричная строка в массив байтов
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }
    }
}
