/*
 * Declares the CAPICOM enumerations and COM interfaces that the signing bridge relies on, marked
 * with TypeIdentifier for type equivalence so the runtime treats them as the same types the
 * CAPICOM type library declares. Enum values cross the COM boundary as plain integers, so each
 * number must match the library's definition. ICertificates turns the COM enumerator into a .NET
 * IEnumerator, which lets foreach walk a store's certificates. IStore3 exposes that collection
 * together with Open.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CAPICOM
{
    /// <summary>
    /// The bridge sets CAPICOM_CERTIFICATE_INCLUDE_END_ENTITY_ONLY (2), so a signature embeds only
    /// the signer's certificate rather than its chain.
    /// </summary>
    [TypeIdentifier("bd26b198-ee42-4725-9b23-afa912434229", "CAPICOM.CAPICOM_CERTIFICATE_INCLUDE_OPTION")]
    public enum CAPICOM_CERTIFICATE_INCLUDE_OPTION
    {
        CAPICOM_CERTIFICATE_INCLUDE_CHAIN_EXCEPT_ROOT = 0,
        CAPICOM_CERTIFICATE_INCLUDE_WHOLE_CHAIN = 1,
        CAPICOM_CERTIFICATE_INCLUDE_END_ENTITY_ONLY = 2
    }

    /// <summary>
    /// The list has no GOST provider types; the bridge compares against the values 75 and 80 cast
    /// into this enum.
    /// </summary>
    [TypeIdentifier("bd26b198-ee42-4725-9b23-afa912434229", "CAPICOM.CAPICOM_PROV_TYPE")]
    public enum CAPICOM_PROV_TYPE
    {
        CAPICOM_PROV_RSA_FULL = 1,
        CAPICOM_PROV_RSA_SIG = 2,
        CAPICOM_PROV_DSS = 3,
        CAPICOM_PROV_FORTEZZA = 4,
        CAPICOM_PROV_MS_EXCHANGE = 5,
        CAPICOM_PROV_SSL = 6,
        CAPICOM_PROV_RSA_SCHANNEL = 12,
        CAPICOM_PROV_DSS_DH = 13,
        CAPICOM_PROV_EC_ECDSA_SIG = 14,
        CAPICOM_PROV_EC_ECNRA_SIG = 15,
        CAPICOM_PROV_EC_ECDSA_FULL = 16,
        CAPICOM_PROV_EC_ECNRA_FULL = 17,
        CAPICOM_PROV_DH_SCHANNEL = 18,
        CAPICOM_PROV_SPYRUS_LYNKS = 20,
        CAPICOM_PROV_RNG = 21,
        CAPICOM_PROV_INTEL_SEC = 22,
        CAPICOM_PROV_REPLACE_OWF = 23,
        CAPICOM_PROV_RSA_AES = 24
    }

    /// <summary>
    /// CAPICOM_CURRENT_USER_STORE (2) is the location the bridge passes when it opens a store.
    /// </summary>
    [TypeIdentifier("bd26b198-ee42-4725-9b23-afa912434229", "CAPICOM.CAPICOM_STORE_LOCATION")]
    public enum CAPICOM_STORE_LOCATION
    {
        CAPICOM_MEMORY_STORE = 0,
        CAPICOM_LOCAL_MACHINE_STORE = 1,
        CAPICOM_CURRENT_USER_STORE = 2,
        CAPICOM_ACTIVE_DIRECTORY_USER_STORE = 3,
        CAPICOM_SMART_CARD_USER_STORE = 4
    }

    [TypeIdentifier("bd26b198-ee42-4725-9b23-afa912434229", "CAPICOM.CAPICOM_STORE_OPEN_MODE")]
    public enum CAPICOM_STORE_OPEN_MODE
    {
        CAPICOM_STORE_OPEN_READ_ONLY = 0,
        CAPICOM_STORE_OPEN_READ_WRITE = 1,
        CAPICOM_STORE_OPEN_MAXIMUM_ALLOWED = 2,
        CAPICOM_STORE_OPEN_EXISTING_ONLY = 128,
        CAPICOM_STORE_OPEN_INCLUDE_ARCHIVED = 256
    }

    /// <summary>
    /// DispId -4 is the standard COM DISPID_NEWENUM member; the custom marshaler wraps the
    /// IEnumVARIANT that it returns as an IEnumerator.
    /// </summary>
    [Guid("68646716-BDA0-4046-AB82-4444BC93B84A")]
    [TypeIdentifier]
    [ComImport]
    [DefaultMember("Item")]
    public interface ICertificates : System.Collections.IEnumerable
    {
        //
        // Сводка:
        //     Gets the enumerator object the represents the current set of ICertificate2
        //     objects. This property supports the Visual Basic For ...Each syntax.
        //
        // Возврат:
        //     System.Collections.IEnumerator that represents the current set of ICertificate2
        //     objects.
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();
    }

    [TypeIdentifier]
    [Guid("F701F8EC-31C7-48FB-B621-5DE417C3A607")]
    [ComImport]
    [DefaultMember("Certificates")]
    public interface IStore3 : IStore2, IStore
    {
        //
        // Сводка:
        //     Gets the ICertificates object that represents the certificates currently contained
        //     in the store.
        //
        // Возврат:
        //     ICertificates object that represents the certificates currently contained in
        //     the store.
        [DispId(0)]
        ICertificates Certificates
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(0)]
            get;
        }

        /// <summary>
        /// The optional parameters default to the current user's "My" store opened read-only, the
        /// same values the bridge passes explicitly.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        void Open([In][Optional][DefaultParameterValue(CAPICOM_STORE_LOCATION.CAPICOM_CURRENT_USER_STORE)] CAPICOM_STORE_LOCATION StoreLocation, [In][Optional][DefaultParameterValue("My")][MarshalAs(UnmanagedType.BStr)] string StoreName, [In][Optional][DefaultParameterValue(CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_READ_ONLY)] CAPICOM_STORE_OPEN_MODE OpenMode);
    }
}
