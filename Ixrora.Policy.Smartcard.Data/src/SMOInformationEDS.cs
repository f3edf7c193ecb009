/*
 * Holds the insurer's signature and its certificate for the BER converter. The certificate goes
 * either raw or gzip-compressed into one of two optional fields that share FieldIndex 1.
 * SetCertificate fills exactly one of them by size and caches the certificate object.
 * GetCertificate returns that cache, or builds it from the gzip field when that field is non-empty
 * and from the raw field otherwise.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using Ixrora.Shared.Utils;
using Ixrora.Shared.BER;
using Ixrora.Shared.BER.Converter;
using Ixrora.Shared.BER.Converter.Convertors;
namespace Ixrora.Policy.Smartcard.Data
{
	public class SMOInformationEDS
	{
		[BERDataFieldBinary((int)CardDataTags.SMO_EDS_Value,Type=BERTagType.Application,FieldIndex=0)]
		public byte[] Signature{get;set;}
		[BERDataFieldBinary((int)CardDataTags.SMO_EDS_Certificate,Type=BERTagType.Application,FieldIndex=1,IsRequired=false)]
		public byte[] Certificate{get;set;}
		[BERDataFieldBinary((int)CardDataTags.SMO_EDS_Certificate_GZip,Type=BERTagType.Application,FieldIndex=1,IsRequired=false)]
		public byte[] CertificateGZip{get;set;}
		private X509Certificate2 _certificate=null;
		
		/// <summary>
		/// Example: a 1500-byte certificate with maxSize 1024 is gzipped into CertificateGZip,
		/// while one of 1024 bytes or fewer goes raw into Certificate, since the test is strictly
		/// greater-than.
		/// </summary>
		public void SetCertificate(X509Certificate2 certificate,int maxSize)
		{
			if (certificate.RawData.Length>maxSize)
			{
				using (MemoryStream stream=new MemoryStream(certificate.RawData))
				{
					using (MemoryStream streamGzip=new MemoryStream())
					{
						using (GZipStream gz=new GZipStream(streamGzip,CompressionMode.Compress))
						{
							stream.CopyTo(gz);
						}
						// The GZipStream is closed before ToArray so that its final compressed
						// bytes are flushed into streamGzip.
						Certificate=null;
						CertificateGZip=streamGzip.ToArray();
					}
				}
			}
			else
			{
				Certificate=certificate.RawData;
				CertificateGZip=null;
			}
			_certificate=certificate;
		}
		public X509Certificate2 GetCertificate()
		{
			// Once cached, the result no longer follows later changes to Certificate or
			// CertificateGZip.
			if (_certificate!=null)
				return _certificate;
			if (CertificateGZip!=null && CertificateGZip.Length>0)
			{
				using (MemoryStream stream=new MemoryStream(CertificateGZip))
				{
					using (MemoryStream streamGzip=new MemoryStream())
					{
						using (GZipStream gz=new GZipStream(stream,CompressionMode.Decompress))
						{
							gz.CopyTo(streamGzip);
						}
						_certificate=new X509Certificate2(streamGzip.ToArray());
					}
				}
			}
			else
			{
				_certificate=new X509Certificate2(Certificate);
			}
			return _certificate;
		}
	}
}
