/*
 * Wraps a CMS message read from the card and lazily extracts its signer certificate and a slice of
 * its decoded content; each is decoded once and then cached.
 */
using System.Security.Cryptography.X509Certificates;
using Ixrora.Shared.Security.Crypto;
using Ixrora.Shared.Utils.Collections;
namespace Ixrora.Policy.Smartcard.Data
{
	public class SecurityInformation
	{
		protected CByte _raw_data;
		protected X509Certificate _certificate;
		protected CByte _sod_data;
		
		public SecurityInformation(CByte raw_data)
		{
			this._raw_data=raw_data;
		}
		
		public X509Certificate Certificate
		{
			get
			{
				if (this._certificate==null)
					this._certificate=CryptoAPI.GetCMSSignerCertificate(this._raw_data);
				return this._certificate;
			}
		}
		public CByte Hash
		{
			get
			{
				// The cast to object makes this a reference null check that bypasses any ==
				// operator that CByte defines.
				if ((object)this._sod_data==null)
					this._sod_data=CryptoAPI.DecodeCMS(this._raw_data);
				return this._sod_data[12,32];
			}
		}
	}
}
