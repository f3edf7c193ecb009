/*
 * Holds the owner's photo along with a one-byte type. For BER, the image field carries a special
 * encoding rule naming Pack, which turns the image into JPEG bytes. For XML, Image is skipped, and
 * ImageBase64 carries the same picture as base64 JPEG under an element named Image.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Drawing;
using System.Drawing.Imaging;
using Ixrora.Shared.Utils;
using Ixrora.Shared.BER;
using Ixrora.Shared.BER.Converter;
using Ixrora.Shared.BER.Converter.Convertors;
using Ixrora.Shared.BER.Converter.Info;
namespace Ixrora.Policy.Smartcard.Data
{
	[XmlRoot]
	public class OwnerPhoto
	{
		[XmlElement]
		[BERDataFieldNumber((int)CardDataTags.OwnerPhoto_Type,Type=BERTagType.Application,FieldIndex=0)]
		public byte Type{get;set;}
		[BERDataFieldImage((int)CardDataTags.OwnerPhoto_Image,Type=BERTagType.Application,FieldIndex=1)]
		[BERDataFieldSpecialEncdoingRule("Pack")]
		[XmlIgnore]
		public Image Image{get;set;}
		[XmlElement("Image")]
		public string ImageBase64
		{
			get
			{
				string ret=null;
				if (Image!=null)
				{
					MemoryStream stream=new MemoryStream();
					Image.Save(stream,ImageFormat.Jpeg);
					stream.Position=0;
					ret=Convert.ToBase64String(stream.ToArray());
				}
				return ret;
			}
			set
			{
				// Null or empty input leaves the current Image unchanged; the stream stays
				// undisposed because an image from Image.FromStream needs its stream kept open.
				if (!string.IsNullOrEmpty(value))
				{
					MemoryStream stream=new MemoryStream(Convert.FromBase64String(value));
					Image=Image.FromStream(stream);
				}
			}
		}
		public byte[] Pack()
		{
			// With no image, Pack returns an empty array, not null.
			if (Image==null)
				return new byte[0];
			using (MemoryStream stream=new MemoryStream())
			{
				Image.Save(stream,ImageFormat.Jpeg);
				return stream.ToArray();
			}
		}
	}
}
