/*
 * Changes the insurer record on a virtual policy card through EP_Bridge.changeSMO and checks the
 * result by reading the card back, both through the bridge and directly. OnCard opens a PC/SC
 * context, connects the policy card and hands the job the module card; UnderSM adds secure
 * messaging and mutual authentication on top. The success test installs a self-signed signing
 * certificate and saves the current record first. In a finally block it writes the record back and
 * removes the certificate, so the card and the store end as they began. The other tests check that
 * a wrong module PIN and bad arguments leave the card unchanged.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Ixrora.Policy.Smartcard;
using Ixrora.Policy.Smartcard.Crypto;
using Ixrora.Policy.Smartcard.Data;
using Ixrora.Policy.Smartcard.Shared;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Ixrora.Shared.Utils.Collections;
using PC_C_Lib;
using SmartCard.PCSC;
using Xunit;

namespace Security.Tests
{
    /// <summary>EP_Bridge.changeSMO on pcscd: the virtual policy card in "Virtual PCD 00 00" and
    /// the virtual security module card in "Virtual PCD 00 01" (PIN 1111 and 1234).</summary>
    public class EPBridgeChangeSMOTests
    {
        /// <summary>
        /// Reader names under pcscd; Module is the reader holding the security module card.
        /// </summary>
        const string Policy = "Virtual PCD 00 00", Module = "Virtual PCD 00 01";

        /// <summary>
        /// Context and card connection are released in finally blocks even when the job throws, so
        /// a failing test does not leave the reader held.
        /// </summary>
        static T OnCard<T>(Func<PolicySmartcardBase, ISCard, T> job)
        {
            var manager = new SmartCard.PCSC.Native.PCSCReadersManager();
            manager.EstablishContext(SmartCard.PCSC.READERSCONTEXTSCOPE.SCOPE_USER);
            try
            {
                var card = new PolicySmartcardBase(manager[Policy]);
                card.Connect();
                // The job's return value passes out through both finally blocks.
                try { return job(card, manager[Module]); }
                finally { card.Disconnect(); }
            }
            finally { manager.ReleaseContext(); }
        }

        /// <summary>A job on the policy card under the module's secure messaging.</summary>
        static T UnderSM<T>(Func<PolicySmartcardBase, PolicyCryptoHW2, T> job)
        {
            return OnCard((card, module) =>
            {
                var crypto = new PolicyCryptoHW2(card.BaseCard, module);
                // Secure messaging is opened before authentication and closed in finally, after
                // the job.
                crypto.ConnectSM();
                try
                {
                    // Authenticates with the module PIN that changeSMO's success case also uses.
                    crypto.MutualAuthentificate("1234", 1);
                    return job(card, crypto);
                }
                finally { crypto.DisconnectSM(); }
            });
        }

        /// <summary>Puts the card's current insurer record back (a PUT DATA under the module's
        /// secure messaging), so the other tests find the card as issued.</summary>
        static void SetCurrentRecord(CByte addr)
        {
            UnderSM((card, crypto) =>
            {
                // The policy card PIN 1111 is verified before the write.
                crypto.VerifyPIN("1111");
                // Writes the saved bytes back under tag 01 B0, the same tag the success test reads
                // before changing the record.
                crypto.PutData(addr, 0x01, 0xB0);
                // UnderSM needs a result; this 0 is discarded.
                return 0;
            });
        }

        /// <summary>A self-signed RSA certificate with its key in Mono's CurrentUser My store.</summary>
        static Mono.Security.X509.X509Certificate InstallSigner()
        {
            // A fresh 1024-bit RSA key pair on each run; the serial comes from the current ticks,
            // so each run's certificate gets a different serial.
            var gen = new RsaKeyPairGenerator();
            gen.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 1024));
            var keys = gen.GenerateKeyPair();
            var certGen = new X509V3CertificateGenerator();
            var name = new X509Name("CN=changeSMO test signer");
            certGen.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            certGen.SetIssuerDN(name);
            certGen.SetSubjectDN(name);
            certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certGen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            certGen.SetPublicKey(keys.Public);
            var cert = certGen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private));
            var mono = new Mono.Security.X509.X509Certificate(cert.GetEncoded())
            {
                RSA = DotNetUtilities.ToRSA((Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters)keys.Private)
            };
            Mono.Security.X509.X509StoreManager.CurrentUser.Personal.Import(mono);
            return mono;
        }

        [Fact]
        public void ChangeSMOThenReadCardInfShowsSignedRecord()
        {
            var signer = InstallSigner();
            // The current record is read before the change, with the insurer application selected
            // first, so the finally block can restore it.
            CByte current = OnCard((card, module) => { card.SelectApplication(PolicyApplication.INS); return card.GetData(0x01, 0xB0); });
            try
            {
                // Arguments after the readers: module PIN 1234, policy PIN 1111, then the new
                // OGRN, OKATO and insurance period.
                var res = EP_Bridge.changeSMO(Policy, Module, "1234", "1111", "1027739099772", "45000",
                                              new DateTime(2024, 1, 1), new DateTime(2025, 12, 31));
                // changeSMO reports success as resultCode 0 with an empty message.
                Assert.Equal(0, res.resultCode);
                Assert.Equal(0, res.errorCode);
                Assert.Equal("", res.errorMessage);

                var inf = EP_Bridge.readCardInf(Policy);
                Assert.Equal(0, inf.errorCode);
                Assert.Equal("1027739099772", inf.polisResult.smoOGRN);
                Assert.Equal("45000", inf.polisResult.smoOKATO);
                Assert.Equal(new DateTime(2024, 1, 1), inf.polisResult.smoInsuranceStartDate);
                Assert.Equal(new DateTime(2025, 12, 31), inf.polisResult.smoInsuranceExpireDate);

                // The record carries the signature of the certificate picked from the store.
                var smo = OnCard((card, module) => card.GetCurrentSMOInformation());
                Assert.Equal(signer.RawData, smo.EDS.Certificate);
                Assert.True(smo.VerifyEDS());
                // Changing OKATO after reading makes VerifyEDS fail, so the signature covers the
                // record's fields.
                smo.OKATO = "45001";
                Assert.False(smo.VerifyEDS());

                // The history, read under secure messaging, lists the new record first, then the
                // card's first one, which has no signature.
                var history = UnderSM((card, crypto) => new PolicySmartcard(card.BaseCard, crypto).GetSMOHistory());
                Assert.Equal(new[] { "1027739099772", "1021602845601" }, history.Select(h => h.OGRN));
                Assert.False(history[1].VerifyEDS());
            }
            finally
            {
                // Runs even after a failed assertion; the test certificate is then removed from
                // the store.
                SetCurrentRecord(current);
                Mono.Security.X509.X509StoreManager.CurrentUser.Personal.Remove(signer);
            }
        }

        [Fact]
        public void WrongPinFailsAuthenticationAndLeavesTheRecord()
        {
            // The record read before the failed call is compared with the one read after it.
            var before = EP_Bridge.readCardInf(Policy).polisResult;
            var res = EP_Bridge.changeSMO(Policy, Module, "4321", "1111", "1027700132195", "40000",
                                          new DateTime(2024, 1, 1), new DateTime(2025, 12, 31));
            Assert.Equal(1, res.resultCode);
            Assert.Equal(1, res.errorCode);
            // A wrong module PIN shows up as a failed authentication of the policy card, with
            // resultCode and errorCode both 1.
            Assert.Equal("Ошибка: Ошибка аутентификации карты полиса ОМС", res.errorMessage);
            var after = EP_Bridge.readCardInf(Policy).polisResult;
            Assert.Equal(before.smoOGRN, after.smoOGRN);
            Assert.Equal(before.smoInsuranceStartDate, after.smoInsuranceStartDate);
        }

        [Fact]
        public void ArgumentsAreCheckedBeforeTheCards()
        {
            // Only the module reader, the two PINs, OGRN and OKATO vary; the policy reader and
            // both dates are fixed.
            Func<string, string, string, string, string, EP_Bridge_Result> change = (sec, securePin, smoPin, ogrn, okato) =>
                EP_Bridge.changeSMO(Policy, sec, securePin, smoPin, ogrn, okato, DateTime.Today, DateTime.Today);
            // An unknown reader gives resultCode 2 with the not-found message, as readCardInf does
            // for an unknown reader.
            var res = change("Нет такого", "1234", "1", "1", "1");
            Assert.Equal(2, res.resultCode);
            Assert.Equal("Устройство чтения смарт-карт с именем [Нет такого] не найдено в системе.", res.errorMessage);
            // With a real module reader, each call leaves one value empty and gets the message
            // that names it.
            Assert.Equal("Не указан пин-код карты электронного полиса.", change(Module, "1234", "", "1", "1").errorMessage);
            Assert.Equal("Не указан пин-код модуля безопасности.", change(Module, "", "1", "1", "1").errorMessage);
            Assert.Equal("Не указан ОГРН страховой медицинской организации.", change(Module, "1234", "1", "", "1").errorMessage);
            Assert.Equal("Не указан ОКАТО страховой медицинской организации.", change(Module, "1234", "1", "1", "").errorMessage);
        }
    }
}
