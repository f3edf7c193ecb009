using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CAdESCOM
{

    /// <summary>
    /// The gaps in the numbering are values defined by the library. X_LONG_TYPE_1 (93) is the type
    /// CADESCOM_Bridge requests, and it embeds a timestamp together with revocation references.
    /// </summary>
    [TypeIdentifier("e00b169c-ae7f-45d5-9c56-672e2b8942e0", "CAdESCOM.CADESCOM_CADES_TYPE")]
    public enum CADESCOM_CADES_TYPE
    {
        CADESCOM_CADES_DEFAULT = 0,
        CADESCOM_CADES_BES = 1,
        CADESCOM_CADES_T = 5,
        CADESCOM_CADES_X_LONG_TYPE_1 = 93,
        CADESCOM_PKCS7_TYPE = 65535
    }

    [TypeIdentifier("e00b169c-ae7f-45d5-9c56-672e2b8942e0", "CAdESCOM.CADESCOM_CONTENT_ENCODING_TYPE")]
    public enum CADESCOM_CONTENT_ENCODING_TYPE
    {
        CADESCOM_STRING_TO_UCS2LE = 0,
        /// <summary>
        /// BASE64_TO_BINARY makes SignCades decode Content before hashing, so the signature covers
        /// the raw bytes. With the default UCS2LE setting, the Base64 text itself would be signed.
        /// </summary>
        CADESCOM_BASE64_TO_BINARY = 1
    }

    [TypeIdentifier("e00b169c-ae7f-45d5-9c56-672e2b8942e0", "CAdESCOM.CAPICOM_ENCODING_TYPE")]
    public enum CAPICOM_ENCODING_TYPE
    {
        /// <summary>
        /// CADESCOM_Bridge asks for BASE64 (0), so the signature comes back as a Base64 string.
        /// </summary>
        CAPICOM_ENCODE_BASE64 = 0,
        CAPICOM_ENCODE_BINARY = 1,
        CAPICOM_ENCODE_ANY = -1
    }

    /// <summary>
    /// DispIds and member order must match the COM interface. Casting CadesSignedData to this
    /// interface is what exposes SignCades and ContentEncoding.
    /// </summary>
    [DefaultMember("Content")]
    [Guid("16801082-CB55-455B-8BE1-8F25303EDAC9")]
    [TypeIdentifier]
    [ComImport]
    public interface ICPSignedData5 : ICPSignedData4, ICPSignedData3, ICPSignedData2, ICPSignedData, CAPICOM.ISignedData
    {
        //
        // Сводка:
        //     Установка или получение данных, которые будут подписаны с использованием электронной
        //     подписи в формате CAdES. С помощью этого свойства необходимо указать данные
        //     для хэширования и подписи. Как правило, подписываемые данные должны быть закодированы
        //     средствами Base64, но также предусмотрена возможность указания данных в бинарном
        //     виде. Для того, чтобы указать данные, закодированные в Base64 необходимо установить
        //     свойство ContentEncoding в CAdESCOM.CADESCOM_BASE64_TO_BINARY. Свойство ContentEncoding
        //     по умолчанию равно CADESCOM_STRING_TO_UCS2LE.
        //
        // Возврат:
        //     Строка, подписание которой будет выполнено методом SignCades.
        [DispId(0)]
        string Content
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Signer is passed as a VARIANT, so any signer COM object is accepted. bDetached false
        /// puts the content inside the signature.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(258)]
        string SignCades([In][Optional][MarshalAs(UnmanagedType.Struct)] object Signer, [In] CADESCOM_CADES_TYPE CadesType = CADESCOM_CADES_TYPE.CADESCOM_CADES_DEFAULT, [In] bool bDetached = false, [In] CAPICOM_ENCODING_TYPE EncodingType = CAPICOM_ENCODING_TYPE.CAPICOM_ENCODE_BASE64);

        //
        // Сводка:
        //     Определяет способ кодирования содержимого для методов HashAndSign и SignCades
        //     объектов CAdESCOM.CadesSignedData
        //
        // Возврат:
        //     Способ кодирования содержимого, одно из значений перечисления
        //     CADESCOM_CONTENT_ENCODING_TYPE. Свойство ContentEncoding по умолчанию равно
        //     CADESCOM_STRING_TO_UCS2LE.
        [DispId(262)]
        CADESCOM_CONTENT_ENCODING_TYPE ContentEncoding
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(262)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(262)]
            [param: In]
            set;
        }
    }

    /// <summary>
    /// This interface adds TSAAddress and KeyPin. CADESCOM_Bridge casts to it to set Options, and
    /// takes the other properties from CPSigner directly.
    /// </summary>
    [DefaultMember("Certificate")]
    [TypeIdentifier]
    [Guid("0FD68D28-1AAB-4AFE-B2C3-DC9CEF7B6BB4")]
    [ComImport]
    public interface ICPSigner6 : ICPSigner5, ICPSigner4, ICPSigner3, ICPSigner2, ICPSigner, CAPICOM.ISigner2, CAPICOM.ISigner
    {
        //
        // Сводка:
        //     Получение или установка объекта CAPICOM.Certificate(), определяющего
        //     сертификат, необходимый для подписи данных.
        //
        // Возврат:
        //     CAPICOM.Certificate() объект, представляющий сертификат подписывающей
        //     стороны.
        [DispId(0)]
        CAPICOM.ICertificate Certificate
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(0)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [param: In]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }

        //
        // Сводка:
        //     Gets or sets the CAPICOM.CAPICOM_CERTIFICATE_INCLUDE_OPTION value that determines
        //     whether to include all certificates in the signer chain in the signed message.
        //
        // Возврат:
        //     CAPICOM.CAPICOM_CERTIFICATE_INCLUDE_OPTION value that determines whether
        //     to include all certificates in the signer chain in the signed message.
        [DispId(3)]
        new CAPICOM.CAPICOM_CERTIFICATE_INCLUDE_OPTION Options
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(3)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(3)]
            [param: In]
            [param: Optional]
            set;
        }


        //
        // Сводка:
        //     Определяет URL-адрес, по которому доступен Time-Stamp Server.
        //
        // Возврат:
        //     Адрес сервера Time-Stamp Server.
        [DispId(260)]
        string TSAAddress
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(260)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(260)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        //
        // Сводка:
        //     Открытый пин-код
        //
        // Возврат:
        //     Открытый пин-код
        [DispId(264)]
        string KeyPin
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(264)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(264)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }

}
