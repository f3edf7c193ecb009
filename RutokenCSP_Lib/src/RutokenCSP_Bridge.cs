using System.Collections.Generic;
using System.Text;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.Sharpei;
using System.Security;
using System.Linq;

using Rutoken_Lib;
using System_Lib;

using System.Security.AccessControl;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace RutokenCSP_Lib
{
    public static class RutokenCSP_Bridge
    {
		//======================================================================================================
		/// <summary>
		/// Путь к специальной папке по её номеру CSIDL
		/// </summary>
		[DllImport("shell32.dll")]
		public static extern bool SHGetSpecialFolderPath(
			IntPtr hwndOwner,
			[Out] System.Text.StringBuilder lpszPath,
			int nFolder,
			bool fCreate);
		/// <summary>
		/// Путь к системной папке (CSIDL 41)
		/// </summary>
		/// <returns></returns>
		public static string GetSystemDirectory()
		{
			// 260 characters is the Windows MAX_PATH limit, which is enough for the folder path.
			StringBuilder szPath = new StringBuilder(260);
			// 41 - CSIDL_SYSTEMX86, системная папка
			SHGetSpecialFolderPath(IntPtr.Zero, szPath, 41, false);
			return szPath.ToString();
		}
		//======================================================================================================
		/// <summary>
		/// Перевод массива байтов в шестнадцатеричную строку
		/// </summary>
		/// <param name="Bytes"></param>
		/// <returns></returns>
		public static String ByteArrayToHexString(Byte[] Bytes)
        {
            // Two hex characters per byte, so the builder never needs to grow.
            StringBuilder Result = new StringBuilder(Bytes.Length * 2);
            string HexAlphabet = "0123456789ABCDEF";

            foreach (byte B in Bytes)
            {
                // High nibble first, then low nibble, so the byte 0x3C becomes "3C" and output
                // stays in byte order.
                Result.Append(HexAlphabet[B >> 4]);
                Result.Append(HexAlphabet[B & 0xF]);
            }
            return Result.ToString();
        }
        /// <summary>
        /// Returns null instead of throwing when the provider rejects the key or hash algorithm, so
        /// callers must check for null.
        /// </summary>
        static byte[] GostSignHash(byte[] HashToSign, Gost3410CryptoServiceProvider key, string HashAlg)
        {
            try
            {
                GostSignatureFormatter SignatureFormatter = new GostSignatureFormatter(key);
                SignatureFormatter.SetHashAlgorithm(HashAlg);
                return SignatureFormatter.CreateSignature(HashToSign);
            }
            catch (System.Security.Cryptography.CryptographicException Ex)
            {
                Console.WriteLine(Ex.Message);
                return null;
            }
        }
        /// <summary>
        /// A CryptographicException is reported as a failed check (false), so a malformed signature
        /// and a wrong signature look the same to the caller.
        /// </summary>
        static bool GostVerifyHash(byte[] HashValue, byte[] SignedHashValue, AsymmetricAlgorithm key, string HashAlg)
        {
            try
            {
                GostSignatureDeformatter VerifyDeformatter = new GostSignatureDeformatter(key);
                VerifyDeformatter.SetHashAlgorithm(HashAlg);
                return VerifyDeformatter.VerifySignature(HashValue, SignedHashValue);
            }
            catch (System.Security.Cryptography.CryptographicException Ex)
            {
                Console.WriteLine(Ex.Message);
                return false;
            }
        }
		/// <summary>
		/// Список токенов. Через CSP токены не перечисляются, поэтому список пустой
		/// </summary>
		/// <returns></returns>
		public static Rutoken_Result getTokensList()
        {
            // Status starts as "unfinished" (resultCode 0, errorCode 1). Success sets resultCode 2
            // and errorCode 0. Failure sets resultCode 1.
            Rutoken_Result result = new Rutoken_Result
            {
                resultCode = 0,
                errorCode = 1,
                errorMessage = "Незавершенная операция чтения списка токенов",
                tokens = new List<Rutoken_Lib.Rutoken_Token>()
            };
            try
            {
                // Always succeeds with an empty token list, because tokens are not enumerated
                // through the CSP.
                result.resultCode = 2;
                result.errorCode = 0;
                result.errorMessage = "";
            }
			catch (Exception ex)
			{
                result.resultCode = 1;
                result.errorCode = 1;
                result.errorMessage = "Ошибка чтения rutoken: " + ex.Message;
                return result;
            }
            return result;
        }
        /// <summary>
        /// Для перебора сертификатов из хранилища
        /// </summary>
        /// <param name="location"></param>
        /// <param name="list"></param>
        static void GatherCertificates(StoreLocation location, List<Rutoken_Certificate> list)
        {
			X509Store store = new X509Store(StoreName.My, location);
            // OpenExistingOnly makes Open throw if the store does not exist. getCertificates then
            // reports this as an error.
            store.Open(OpenFlags.OpenExistingOnly);

			string key_id;
			string label;
			foreach (X509Certificate2 cer in store.Certificates)
            {
                try
                {
                    if (cer.PrivateKey != null)
                    {
                        // If the key is not a Gost3410CryptoServiceProvider, the cast gives null
                        // and the next access throws. The catch below then skips that certificate.
                        key_id = (cer.PrivateKey as Gost3410CryptoServiceProvider).CspKeyContainerInfo.KeyContainerName;
						// Берем только ключи провайдера ГОСТ (тип 75)
					    if ((cer.PrivateKey as Gost3410CryptoServiceProvider).CspKeyContainerInfo.ProviderType == 75)
                        {
							// Subject - полная строка Subject, а не только CN
							string subject = cer.Subject;
							string[] fields;
							// A plain comma split also breaks Subject values that contain quoted
							// commas. Only the CN part is used, and label is null when there is no
							// CN.
							fields = subject.Split(',');
							// Нашли в строке с полями то, что нам нужно - CN=...
							label = fields.Where(i => i.Contains("CN=")).Select(i => i.Replace("CN=", "")).FirstOrDefault();
							// One entry per key container. A second certificate bound to the same
							// container name is dropped, and the first one found wins.
							if (!list.Exists(o => o.key_id == (cer.PrivateKey as Gost3410CryptoServiceProvider).CspKeyContainerInfo.KeyContainerName))
							{
								list.Add(new Rutoken_Certificate
								{
									// ID ключа, в формате Sharpei
									key_id = key_id,
									label = label,
									date_beg = cer.NotBefore,
									date_end = cer.NotAfter,
									// Отпечаток хэшировали, REST передавать отпечаток будет в виде строки
									hash = cer.GetCertHashString(),
									// Сертификат передаем в формате строки 
									cert_base64 = Convert.ToBase64String(RHash.HexStringToByteArray(cer.GetRawCertDataString()))
								});
							}
						}
                    }
                }
				catch
				{
					// Сертификаты, ключ которых прочитать не удалось, пропускаем
				}
			}
        }
		/// <summary>
		/// Основная функция для выдачи сертификатов с токенов
		/// </summary>
		/// <returns></returns>
		public static Rutoken_Result getCertificates()
        {
            Rutoken_Result result = new Rutoken_Result
            {
                resultCode = 0,
                errorCode = 1,
                errorMessage = "Незавершенная операция чтения сертификатов",
                tokens = new List<Rutoken_Lib.Rutoken_Token>(),
                certificates = new List<Rutoken_Lib.Rutoken_Certificate>()
            };

            List<Rutoken_Certificate> list = new List<Rutoken_Certificate>();
			string user = "";
			try
            {
				// Only the machine store is scanned. This matches UseMachineKeyStore used when
				// signing, so listed key_ids can be opened by getSignature.
				GatherCertificates(StoreLocation.LocalMachine, list);
				result.certificates = list;
                result.resultCode = 2;
                result.errorCode = 0;
                result.errorMessage = "";
            }
			catch (Exception ex)
			{
                result.resultCode = 1;
                result.errorCode = 1;
                // user stays empty here because no user-specific store is read.
                result.errorMessage = "Ошибка чтения сертификатов (user="+user+"): " + ex.Message;
            }
            return result;

        }
		/// <summary>
		/// Подписание данных токеном (по-умолчанию хэш сравнивается с RHash). Нужен параметр, чтобы работать с архивными корзинками без этого.
		/// </summary>
		/// <param name="PIN"></param>
		/// <param name="keyId"></param>
		/// <param name="dataBase64"></param>
		/// <param name="useRHash"></param>
		/// <returns></returns>
		public static Rutoken_Result getSignature(string PIN,
            string keyId,
            string dataBase64,
            bool useRHash = true)
        {
            Rutoken_Result result = new Rutoken_Result
            {
                signature = "",
                resultCode = 0,
                errorCode = 1,
                errorMessage = "Незавершенная операция подписания",
                tokens = new List<Rutoken_Lib.Rutoken_Token>(),
                certificates = new List<Rutoken_Lib.Rutoken_Certificate>()
            };
            Gost3410CryptoServiceProvider provider = null;
            try
            {
                byte[] DataIn;
                // Null or empty data is rejected before any token access, so the PIN is never sent
                // to the container for an empty request.
                if (!string.IsNullOrEmpty(dataBase64))
                    DataIn = Convert.FromBase64String(dataBase64);
                else
                    throw new ArgumentNullException("Пустая строка для подписания");

                // ПИН для контейнера (токена)
                // Если ПИН не указан - то выдается ошибка доступа в строчке
                if (string.IsNullOrEmpty(PIN))
                    throw new ArgumentNullException("Не указан ПИН");
                // The PIN is copied into a read-only SecureString because CspParameters takes the
                // key password in that form.
                SecureString pwd = new SecureString();
                foreach (char x in PIN)
                    pwd.AppendChar(x);
                pwd.MakeReadOnly();

				// Все манипуляции с токенами 
				keyId = keyId.Replace("\\\\", "\\");
				// Создадим параметры провайдера по контейнеру: служба, ПИН, контейнер
				CspParameters cp = new CspParameters(75, null, keyId, null, pwd);

				// Ставим флаг, чтоб пытался использовать существующий токен
				// Иначе два варианта - ошибка с предыдущего не освободили или создаст новый, хотя формально и удалит, но другой
				cp.Flags = CspProviderFlags.UseExistingKey;
                // И в любом случае - только одного юзера!
                cp.Flags |= CspProviderFlags.UseMachineKeyStore;
                // Создаем провайдер
                provider = new Gost3410CryptoServiceProvider(cp);

				// Сертификат токена, тот самый, который должен быть и в хранилище
                // Ключ сертификата!
                // Версия CP позволила использовать базовый интерфейс X509Certificate2 путем каста к Gost3410CryptoServiceProvider
                X509Certificate2 cer = provider.ContainerCertificate;
                AsymmetricAlgorithm keyR = cer.PrivateKey;

				// Без дополнительных параметров, тогда вычисляет хэш по Gost3411CryptoServiceProvider
				if (!useRHash)
				{
					// Without RHash, the provider hashes the data itself with GOST R 34.11 and
					// signs that hash in one call.
					Gost3411CryptoServiceProvider objHashAlgorithm = new Gost3411CryptoServiceProvider();
					Byte[] signatureBytes = provider.SignData(DataIn, objHashAlgorithm);
					// The signature is verified with the same key before it is returned. A
					// mismatch throws and ends as resultCode 1.
					bool verified = provider.VerifyData(DataIn, objHashAlgorithm, signatureBytes);
					if (!verified)
						throw new InvalidOperationException("ЭЦП не прошла верификацию");

					result.signature = Convert.ToBase64String(signatureBytes);
				}
				else
				{
					// Сравнение с RHash
					byte[] bytesTmp = Convert.FromBase64String(dataBase64);
					// The data is hashed by the external RHash tool. An empty result means the
					// tool failed, and the method returns at once without signing.
					string hash = RHash.runRHash(bytesTmp, true);
					// Ошибка вычисления хэша
					if (string.IsNullOrEmpty(hash))
					{
						result.resultCode = 1;
						result.errorCode = 1;
						result.errorMessage = "Ошибка подписания RutokenCSP: ошибка вычисления хэша через RHash.exe";
						return result;
					}

					// RHash returns the hash as a hex string, and the formatter needs raw bytes.
					byte[] HashIn = RHash.HexStringToByteArray(hash);
					GostSignatureFormatter SignatureFormatter = new GostSignatureFormatter(provider);
					GostSignatureDeformatter VerifyDeformatter = new GostSignatureDeformatter(provider);
					// No hash algorithm is set on the formatter here. It signs HashIn as given, so
					// HashIn must already be the GOST hash of the data.
					Byte[] signatureBytes = SignatureFormatter.CreateSignature(HashIn);
					// The signature is checked against the same hash before it leaves the method,
					// so a bad signature is never returned.
					bool verified = VerifyDeformatter.VerifySignature(HashIn, signatureBytes);
					if (!verified)
						throw new InvalidOperationException("ЭЦП не прошла верификацию");

					result.signature = Convert.ToBase64String(signatureBytes);
				}

				result.resultCode = 2;
                result.errorCode = 0;
                result.errorMessage = "";
			}
			catch (Exception ex)
			{
                // Every exception, including a wrong PIN, a missing container and bad base64, ends
                // here with resultCode 1 and the message appended.
                result.resultCode = 1;
                result.errorCode = 1;
                result.errorMessage = "Ошибка подписания rutoken: " + ex.Message;
                return result;
            }
            finally
            {
                // Releases the key container and the token session of this request.
                if (provider != null)
                    provider.Dispose();
            }
            return result;

        }

    }
}
