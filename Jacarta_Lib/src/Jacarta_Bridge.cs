/*
 * Sends token commands to an external bridge executable through files kept beside this assembly,
 * and turns its replies into Jacarta_Result objects. runBridge writes the command lines to an
 * input file, picks the executable by card type and waits for it to exit, then reads and removes
 * its output file. The four public operations build the command text and call runBridge. They
 * rebuild the bridge's key=value lines as JSON text by string replacement and deserialize that
 * with Newtonsoft.Json. Three of them run the bridge a second time with another card type when the
 * first reply is not the wanted one, and all four mark success with resultCode 2 and errorCode 0.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using NLog;
using Newtonsoft.Json;
using System_Lib;
using System.Collections.Generic;

namespace Jacarta_Lib
{
    /// <summary>
    /// Selects the exchange file names and the executable that runBridge uses. JACARTA and JACARTA2
    /// share one file pair but run different executables.
    /// </summary>
    public enum AladdinCardType
    {
        JACARTA = 0,
        JACARTA2,
        ETOKEN,
        ETOKEN_PRO
    }

    public static class Jacarta_Bridge
    {
        /// <summary>
        /// Bare file names. runBridge combines them with the directory of the executing assembly,
        /// so the bridges and their exchange files sit beside this library.
        /// </summary>
        public static string JACARTA_IN_FILE = "jaCarta_bridge_in.txt";
        public static string JACARTA_OUT_FILE = "jaCarta_bridge_out.txt";
        public static string JACARTA_EXE_FILE = "JaCarta_Bridge.exe";
        public static string JACARTA_EXE_XP_FILE = "JaCarta_Bridge_XP.exe";

        public static string JACARTA2_EXE_FILE = "JaCarta2_Bridge.exe";
        public static string JACARTA2_EXE_XP_FILE = "JaCarta2_Bridge_XP.exe";

        public static string ETOKEN_IN_FILE = "eTok_bridge_in.txt";
        public static string ETOKEN_OUT_FILE = "eTok_bridge_out.txt";
        /// <summary>
        /// Same executable name as JACARTA_EXE_FILE, as is ETOKEN_PRO_EXE_FILE, so the eToken types
        /// differ from JACARTA only in their exchange files.
        /// </summary>
        public static string ETOKEN_EXE_FILE = "JaCarta_Bridge.exe";

        public static string ETOKEN_PRO_IN_FILE = "eTokPro_bridge_in.txt";
        public static string ETOKEN_PRO_OUT_FILE = "eTokPro_bridge_out.txt";
        public static string ETOKEN_PRO_EXE_FILE = "JaCarta_Bridge.exe";

        public static string RHASH_IN_FILE = "rhash_in.txt";
        public static string RHASH_OUT_FILE = "rhash_out.txt";
        public static string RHASH32_FOLDER = "RHash32";
        public static string RHASH64_FOLDER = "RHash64";

		public static Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Runs one bridge command synchronously and returns the output file's lines. inlines is
		/// written with a single WriteLine, and its embedded CRLF separators put one value on each
		/// line. Any type other than JACARTA, JACARTA2 and ETOKEN falls through to the ETOKEN_PRO
		/// names. If starting the process throws, the input file is still deleted, but the
		/// exception propagates and no output is read.
		/// </summary>
		private static string[] runBridge(string inlines, AladdinCardType cardType)
        {
            // подготавливаем файл для передачи
            string inFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string fileName = (cardType == AladdinCardType.JACARTA || cardType == AladdinCardType.JACARTA2) ? JACARTA_IN_FILE : (cardType == AladdinCardType.ETOKEN ? ETOKEN_IN_FILE : ETOKEN_PRO_IN_FILE);
            inFilePath = Path.Combine(inFilePath, fileName);
            StreamWriter sw = new StreamWriter(inFilePath);
            sw.WriteLine(inlines);
            sw.Close();

            // запускаем мост
            string exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Unlike the file names, the executable is chosen per type, so JACARTA2 gets its own
            // bridge.
            fileName = (cardType == AladdinCardType.JACARTA2) ? JACARTA2_EXE_FILE : (cardType == AladdinCardType.ETOKEN ? ETOKEN_EXE_FILE : (cardType == AladdinCardType.JACARTA ? JACARTA_EXE_FILE : ETOKEN_PRO_EXE_FILE));
            exePath = Path.Combine(exePath, fileName);
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exePath);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                using (Process proc = new Process())
                {
                    proc.StartInfo = psi;
                    proc.Start();
                    // Blocks with no timeout until the bridge exits. The exit code is not read, so
                    // the reply is judged only from the output file.
                    proc.WaitForExit();
                }
            }
            finally
            {
                // входной файл содержит PIN-код и после работы моста не нужен
                File.Delete(inFilePath);
            }

            // считываем результат и возвращаем пользователю
            string outFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            fileName = (cardType == AladdinCardType.JACARTA || cardType == AladdinCardType.JACARTA2) ? JACARTA_OUT_FILE : (cardType == AladdinCardType.ETOKEN ? ETOKEN_OUT_FILE : ETOKEN_PRO_OUT_FILE);
            outFilePath = Path.Combine(outFilePath, fileName);
            // Throws if the bridge left no output file. The file is removed once read, so a later
            // run that writes none cannot return this run's answer.
            string[] resultLines = File.ReadAllLines(outFilePath, Encoding.UTF8);
            File.Delete(outFilePath);

            return resultLines;
        }


        /// <summary>
        /// Reads the certificate list on a slot. Both final branches overwrite the starting
        /// "unfinished" values. The method has no catch, so a missing output file or text that does
        /// not parse throws to the caller.
        /// </summary>
        public static Jacarta_Result getCertificateList(string slot, string pin, AladdinCardType cardType)
        {
            Jacarta_Result result = new Jacarta_Result();
            result.resultCode = 0;
            result.errorCode = 1;
            result.errorMessage = "Незавершенная операция чтения списка токенов";
            result.tokens = new List<Jacarta_Token>();
            result.certificates = new List<Jacarta_Certificate>();

            // пишем модулю команды и получаем ответ
            string inLines = "getCertList" + "\r\n" + slot + "\r\n" + pin;

            // 2 попытки: для JaCarta и JaCarta2
            string bridgeOut = "";
            // Runs the bridge at most twice. A reply containing cert_base64 ends the loop at once,
            // because setting iter to 2 stops it. Any other reply flips the type: JACARTA goes to
            // JACARTA2, and every other type, the eToken ones included, goes to JACARTA. bridgeOut
            // keeps only the last run's reply.
            for (int iter = 0; iter < 2; iter++)
            {
                string[] outLines = runBridge(inLines, cardType);

                // читаем и разбираем ответ
                bridgeOut = "";
                foreach (string line in outLines)
                {
                    // A status line becomes one JSON string property, e.g. Result=5 turns into
                    // "Result":"5", once the closing quote and comma are added. "Error func" is
                    // renamed before "Error", so it becomes Errfunc and is not caught by the
                    // shorter match.
                    if (line.Contains("Result=") || line.Contains("Error=") || line.Contains("Error func="))
                    {
                        bridgeOut += line.Replace("=", "\":\"")
                            .Replace("Result", "\"Result")
                            .Replace("Error func", "\"Errfunc")
                            .Replace("Error", "\"Error");
                        bridgeOut += "\",";
                    }
                    else
                    {
                        // Other lines are kept as they are, except that the words label, hash, key
                        // and cert_base64 get quotes, so the joined text can parse as a list of
                        // Jacarta_Certificate.
                        bridgeOut += line.Replace("label", "\"label\"")
                            .Replace("hash", "\"hash\"")
                            .Replace("key", "\"key\"")
                            .Replace("cert_base64", "\"cert_base64\"");
                    }
                }

                // если все ОК - выходим из цикла
                if (bridgeOut.Contains("cert_base64"))
                {
                    iter = 2;
                    continue;
                }
                else
                {
                    // в случае если работаем с обычной JaCarta - пробуем вторую: JaCarta2
                    if (cardType == AladdinCardType.JACARTA)
                    {
                        cardType = AladdinCardType.JACARTA2;
                    }
                    else
                    {
                        cardType = AladdinCardType.JACARTA;
                    }
                }
            }


            if (bridgeOut.Contains("cert_base64"))
            {
                // The whole joined reply is parsed as the list.
                result.certificates = JsonConvert.DeserializeObject<List<Jacarta_Certificate>>(bridgeOut);

                result.resultCode = 2;
                result.errorCode = 0;
                result.errorMessage = "";
            }
            else
            {
                // Drops the last trailing comma and wraps the fields in braces. An empty reply
                // gives an empty object, and so an error result.
                bridgeOut = "{" + bridgeOut.Substring(0, Math.Max(bridgeOut.Length - 1, 0)) + "}";
                Jacarta_Error jdr = JsonConvert.DeserializeObject<Jacarta_Error>(bridgeOut);

                result.errorCode = 1;
                try
                {
                    // A missing Result gives 0, because Convert.ToInt32 turns a null string into
                    // 0. Text that is not a number throws and is mapped to 1.
                    result.resultCode = Convert.ToInt32(jdr.Result);
                }
                catch
                {
                    result.resultCode = 1;
                }
                // A missing Error or Errfunc leaves an empty gap in the message, since
                // concatenating null adds nothing.
                result.errorMessage = jdr.Error + " (pkcs11 function: " + jdr.Errfunc + ")";
            }

            return result;
        }

        /// <summary>
        /// Reads one certificate with the readTokenCert command. It uses the same two-run type flip
        /// as getCertificateList but judges success by RawCert64Coded. It has no catch either, so
        /// bridge or parse failures throw.
        /// </summary>
        public static Jacarta_Result getCertificate(string slot, string pin, AladdinCardType cardType)
        {
            Jacarta_Result result = new Jacarta_Result();
            result.resultCode = 0;
            result.errorCode = 1;
            result.errorMessage = "Незавершенная операция чтения сетрификата";
            result.tokens = new List<Jacarta_Token>();
            result.certificates = new List<Jacarta_Certificate>();

            // пишем модулю команды и получаем ответ
            string inLines = "readTokenCert" + "\r\n" + slot + "\r\n" + pin;

            // 2 попытки: для JaCarta и JaCarta2
            string bridgeOut = "";
            for (int iter = 0; iter < 2; iter++)
            {
                string[] outLines = runBridge(inLines, cardType);

                // читаем и разбираем ответ
                bridgeOut = "";
                foreach (string line in outLines)
                {
                    // The RawCert64Coded marker opens a JSON string and, unlike the status lines,
                    // gets no closing quote and comma. The lines that follow are therefore joined
                    // into that value until the wrapping step after the loop closes it.
                    if (line.Contains("Result=") || line.Contains("Error=") || line.Contains("Error func=") || line.Contains("RawCert64Coded"))
                    {
                        bridgeOut += line.Replace("=", "\":\"")
                            .Replace("Result", "\"Result")
                            .Replace("Error func", "\"Errfunc")
                            .Replace("Error", "\"Error")
                            .Replace("RawCert64Coded", "\"RawCert64Coded\":\"");
                        if (!line.Contains("RawCert64Coded"))
                        {
                            bridgeOut += "\",";
                        }
                    }
                    else
                    {
                        // Lines after the marker pass through here, with only the words label,
                        // hash and cert_base64 quoted.
                        bridgeOut += line.Replace("label", "\"label\"")
                            .Replace("hash", "\"hash\"")
                            .Replace("cert_base64", "\"cert_base64\"");
                    }
                }

                // если все ОК - выходим из цикла
                if (bridgeOut.Contains("RawCert64Coded"))
                {
                    iter = 2;
                    continue;
                }
                else
                {
                    // в случае если работаем с обычной JaCarta - пробуем вторую: JaCarta2
                    if (cardType == AladdinCardType.JACARTA)
                    {
                        cardType = AladdinCardType.JACARTA2;
                    }
                    else
                    {
                        cardType = AladdinCardType.JACARTA;
                    }
                }
            }


            if (bridgeOut.Contains("RawCert64Coded"))
            {
                // Closes the certificate string left open by the marker line and wraps everything
                // in braces before parsing.
                bridgeOut = "{" + bridgeOut + "\"}";
                Jacarta_OneCertificate olc = JsonConvert.DeserializeObject<Jacarta_OneCertificate>(bridgeOut);
                result.certificates = new List<Jacarta_Certificate>();
                // Only the base64 text is kept. label and hash are set empty because this reply
                // carries neither.
                result.certificates.Add(new Jacarta_Certificate
                {
                    label = "",
                    hash = "",
                    cert_base64 = olc.RawCert64Coded
                });

                result.resultCode = 2;
                result.errorCode = 0;
                result.errorMessage = "";
            }
            else
            {
                // Same error path as in getCertificateList: drop the trailing comma, wrap in
                // braces, then read Result, Error and Errfunc.
                bridgeOut = "{" + bridgeOut.Substring(0, Math.Max(bridgeOut.Length - 1, 0)) + "}";
                Jacarta_Error jdr = JsonConvert.DeserializeObject<Jacarta_Error>(bridgeOut);

                result.errorCode = 1;
                try
                {
                    result.resultCode = Convert.ToInt32(jdr.Result);
                }
                catch
                {
                    result.resultCode = 1;
                }
                result.errorMessage = jdr.Error + " (pkcs11 function: " + jdr.Errfunc + ")";
            }

            return result;
        }

        /// <summary>
        /// Signs data on the token. JACARTA2 is given the base64 data itself. Every other type is
        /// given a base64 hash: dataHash when supplied, otherwise one computed here from
        /// dataBase64. Every exception, the "no data" check included, is caught and returned as
        /// resultCode 1 and errorCode 1 with its message.
        /// </summary>
        public static Jacarta_Result signDocumentRaw(string slot, string pin, string key, string dataBase64 = "", string dataHash = "", AladdinCardType cardType = AladdinCardType.JACARTA, bool isGOST2012 = true)
        {
            Jacarta_Result result = new Jacarta_Result();
            result.resultCode = 0;
            result.errorCode = 1;
            result.errorMessage = "Незавершенная операция подписания";
            result.tokens = new List<Jacarta_Token>();
            result.certificates = new List<Jacarta_Certificate>();

            try
            {
                // пишем модулю команды и получаем ответ
                string bridgeOut = "";
                for (int iter = 0; iter < 2; iter++)
                {
                    // Checked on every run because the type may have flipped. A JACARTA call given
                    // only dataHash passes the first run but throws here if the first reply causes
                    // a switch to JACARTA2.
                    if ((String.IsNullOrEmpty(dataBase64) && String.IsNullOrEmpty(dataHash)) ||
                        (cardType == AladdinCardType.JACARTA2 && String.IsNullOrEmpty(dataBase64)))
                    {
                        throw new InvalidOperationException("Нет данных для подписи");
                    }

                    // dataToSign is rebuilt on each run, so after a flip the second run uses the
                    // form the new type needs.
                    string dataToSign = dataBase64;
                    // если значение хэша не передано, и работаме с обычной JaCarta то вычисляем
                    if (cardType != AladdinCardType.JACARTA2)
                    {
                        if (String.IsNullOrEmpty(dataHash))
                        {
                            // Invalid base64 throws FormatException, which the outer catch turns
                            // into an error result.
                            byte[] dataByte = Convert.FromBase64String(dataToSign);
                            // The hash comes back as hex text, and an empty string means it could
                            // not be computed, so signing stops with an error result.
                            string hex = RHash.runRHash(dataByte, true);
                            if (String.IsNullOrEmpty(hex))
                            {
                                result.resultCode = 1;
                                result.errorCode = 1;
                                result.errorMessage = "Ошибка подписания Jacarta: ошибка вычисления хэша через RHash.exe";
                                return result;
                            }

                            // convert output HEX string to BASE64
                            byte[] bytearray = RHash.HexStringToByteArray(hex);
                            dataToSign = Convert.ToBase64String(bytearray);
                        }
                        else
                        {
                            dataToSign = dataHash;
                        }
                    }

                    // Six lines: command, slot, PIN, data to sign, key, and the GOST 2012 flag as
                    // the text true or false.
                    string inLines = "signDocumentRaw" + "\r\n" + slot + "\r\n" + pin + "\r\n" + dataToSign + "\r\n" + key + "\r\n" + (isGOST2012 ? "true" : "false");
                    string[] outLines = runBridge(inLines, cardType);

                    // читаем и разбираем ответ
                    bridgeOut = "";
                    foreach (string line in outLines)
                    {
                        if (line.Contains("Result=") || line.Contains("Error=") || line.Contains("Error func=") || line.Contains("SignedData"))
                        {
                            // Each key is replaced together with its "=", so an "=" inside a
                            // value, such as base64 padding in SignedData, is left intact.
                            bridgeOut += line.Replace("Result=", "\"Result\":\"")
                                .Replace("Error func=", "\"Errfunc\":\"")
                                .Replace("Error=", "\"Error\":\"")
                                .Replace("SignedData=", "\"SignedData\":\"");
                            bridgeOut += "\",";
                        }
                        else
                        {
                            bridgeOut += line.Replace("label", "\"label\"")
                                .Replace("hash", "\"hash\"")
                                .Replace("cert_base64", "\"cert_base64\"");
                        }
                    }

                    // если все ОК - выходим из цикла
                    if (!bridgeOut.Contains("CKR_TOKEN_NOT_FOUND"))
                    {
                        iter = 2;
                        continue;
                    }
                    else
                    {
                        // в случае если работаем с обычной JaCarta - пробуем вторую: JaCarta2
                        if (cardType == AladdinCardType.JACARTA)
                        {
                            cardType = AladdinCardType.JACARTA2;
                        }
                        else
                        {
                            cardType = AladdinCardType.JACARTA;
                        }
                    }
                }


                // Both branches cut the last character as the trailing comma. An empty reply makes
                // Substring throw, and the outer catch reports it.
                if (bridgeOut.Contains("SignedData"))
                {
                    bridgeOut = "{" + bridgeOut.Substring(0, bridgeOut.Length - 1) + "}";
                    Jacarta_Signature jds = JsonConvert.DeserializeObject<Jacarta_Signature>(bridgeOut);
                    // Only the signature text is copied. Result and Error are parsed but not used
                    // on this path.
                    result.signature = jds.SignedData;

                    result.resultCode = 2;
                    result.errorCode = 0;
                    result.errorMessage = "";
                }
                else
                {
                    bridgeOut = "{" + bridgeOut.Substring(0, bridgeOut.Length - 1) + "}";
                    Jacarta_Error jdr = JsonConvert.DeserializeObject<Jacarta_Error>(bridgeOut);

                    result.errorCode = 1;
                    try
                    {
                        result.resultCode = Convert.ToInt32(jdr.Result);
                    }
                    catch
                    {
                        result.resultCode = 1;
                    }
                    result.errorMessage = jdr.Error + " (pkcs11 function: " + jdr.Errfunc + ")";
                }
            }
            catch (Exception e)
            {
                result.resultCode = 1;
                result.errorCode = 1;
                result.errorMessage = "Ошибка подписания Jacarta: " + e.Message;
                return result;
            }

            return result;
        }


        /// <summary>
        /// Asks the bridge to generate a key pair and returns, in result.signature, the request
        /// file name it reports. It runs once with the given card type, with no retry.
        /// </summary>
        public static Jacarta_Result generateKey(string slot, string pin, string key, string subject, AladdinCardType cardType, bool isGOST2012 = true)
        {
            Jacarta_Result result = new Jacarta_Result();
            result.resultCode = 0;
            result.errorCode = 1;
            result.errorMessage = "Незавершенная операция создания ключа";
            result.tokens = new List<Jacarta_Token>();
            result.certificates = new List<Jacarta_Certificate>();

            try
            {
                // Six lines: command, slot, PIN, subject, key and the GOST 2012 flag as true or
                // false.
                string inLines = "generateKeys" + "\r\n" + slot + "\r\n" + pin + "\r\n" + subject + "\r\n" + key + "\r\n" +
                    (isGOST2012 ? "true" : "false");
                string[] outLines = runBridge(inLines, cardType);

                // читаем и разбираем ответ
                string bridgeOut = "";
                bool isnext = false;
                string filename = "";
                foreach (string line in outLines)
                {
                    // Every line gets the closing quote and comma, whether or not it held a key.
                    bridgeOut += line.Replace("Result=", "\"Result\":\"")
                        .Replace("Error func=", "\"Errfunc\":\"")
                        .Replace("Error=", "\"Error\":\"")
                        .Replace("CertQueryFileName=", "\"CertQueryFileName\":\"");
                    bridgeOut += "\",";

                    // isnext is tested before it is set, so the marker line itself is skipped. It
                    // is never reset, so filename ends as the last line of the reply after the
                    // marker.
                    if (isnext)
                        filename = line;

                    if (line.Contains("CertQueryFileName"))
                        isnext = true;
                }

                if (bridgeOut.Contains("CertQueryFileName"))
                {
                    result.signature = filename.Replace(@"\", @"/").Replace("//", "/");
                    result.resultCode = 2;
                    result.errorCode = 0;
                    result.errorMessage = "";
                }
                else
                {
                    // An empty reply makes Substring throw, and the catch below reports it.
                    bridgeOut = "{" + bridgeOut.Substring(0, bridgeOut.Length - 1) + "}";
                    Jacarta_Error jdr = JsonConvert.DeserializeObject<Jacarta_Error>(bridgeOut);

                    result.errorCode = 1;
                    try
                    {
                        result.resultCode = Convert.ToInt32(jdr.Result);
                    }
                    catch
                    {
                        result.resultCode = 1;
                    }
                    result.errorMessage = jdr.Error + " (pkcs11 function: " + jdr.Errfunc + ")";
                }
            }
            catch (Exception e)
            {
                result.resultCode = 1;
                result.errorCode = 1;
                result.errorMessage = "Ошибка создания ключевой пары Jacarta: " + e.Message;
                return result;
            }

            return result;
        }
    }
}
