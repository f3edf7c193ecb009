/*
 * Concrete field converters for the BER mapping. In each attribute, Pack turns one property value
 * into a BER object carrying the field's tag, and GetValue turns a decoded object back into a
 * value of the property's type. The binary, number and string kinds build primitive objects from
 * raw bytes, big-endian integers and code-page text. The constructed kind recurses through
 * BERConverter.EncodeFields and DecodeFields, so a nested object becomes child objects, and the
 * image kind stores JPEG bytes. Every Pack returns null for a null value, which leaves the field
 * out of the encoding.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Ixrora.Shared.Utils.Collections;

namespace Ixrora.Shared.BER.Converter.Convertors
{
    /// <summary>
    /// Поле - массив байт (byte[] или CByte), данные объекта без преобразования
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class BERDataFieldBinaryAttribute : BERDataFieldAttribute
    {
        public BERDataFieldBinaryAttribute(int identifier) : base(identifier) { }

        public override BERObject Pack(object instance, BERDataFieldSpecialEncdoingRuleAttribute rule = null)
        {
            if (instance == null)
                return null;
            // A byte[] is passed through as the object's data. Any type other than byte[] or CByte
            // is rejected with BERException.
            if (instance is byte[])
                return CreateObject((byte[])instance);
            if (instance is CByte)
                return CreateObject((CByte)instance);
            throw new BERException(string.Format("Неверный тип объекта для формирования BER объекта. Ожидался <byte[]>/Получен <{0}>", instance.GetType().Name));
        }

        public override object GetValue(PropertyInfo info, BERObject instance)
        {
            // A CByte property receives the object's Data buffer directly, while a byte[] property
            // gets ToArray().
            if (info.PropertyType == typeof(CByte))
                return instance.Data;
            return instance.Data.ToArray();
        }
    }

    /// <summary>
    /// Поле - целое число (byte, Int16, Int32, Int64 и их Nullable): big-endian, длина по размеру типа
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class BERDataFieldNumberAttribute : BERDataFieldAttribute
    {
        public BERDataFieldNumberAttribute(int identifier) : base(identifier) { }

        public override BERObject Pack(object instance, BERDataFieldSpecialEncdoingRuleAttribute rule = null)
        {
            if (instance == null)
                return null;
            // The width comes from the boxed value's runtime type, so a Nullable<short> holding a
            // value packs as Int16 into 2 bytes.
            int size = Marshal.SizeOf(instance.GetType());
            long value = Convert.ToInt64(instance);
            byte[] data = new byte[size];
            // Bytes are filled from the last position backwards, lowest byte first, which gives
            // big-endian order. Int32 300 becomes 00 00 01 2C, and Int16 -1 becomes FF FF because
            // the shift keeps the sign bits.
            for (int i = size - 1; i >= 0; i--, value >>= 8)
                data[i] = (byte)value;
            return CreateObject(data);
        }

        public override object GetValue(PropertyInfo info, BERObject instance)
        {
            long value = 0;
            // The data is read big-endian into a long, so FF FF gives 65535 here and ToSized then
            // narrows it.
            foreach (byte b in instance.Data)
                value = (value << 8) | b;
            Type type = Nullable.GetUnderlyingType(info.PropertyType) ?? info.PropertyType;
            // Знак восстанавливается по размеру типа: FF FF в Int16 даёт -1.
            return Convert.ChangeType(ToSized(value, Marshal.SizeOf(type), type), type);
        }

        /// <summary>
        /// A cast to the signed or unsigned type of the same width reinterprets the low bytes. For
        /// example, 65535 becomes -1 for short and stays 65535 for ushort, and 8-byte types take
        /// the long unchanged.
        /// </summary>
        private static object ToSized(long value, int size, Type type)
        {
            switch (size)
            {
                case 1: return type == typeof(sbyte) ? (object)(sbyte)value : (byte)value;
                case 2: return type == typeof(ushort) ? (object)(ushort)value : (short)value;
                case 4: return type == typeof(uint) ? (object)(uint)value : (int)value;
                default: return value;
            }
        }
    }

    /// <summary>
    /// Поле - строка в кодовой странице CodePage (по умолчанию 1251)
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class BERDataFieldStringAttribute : BERDataFieldAttribute
    {
        public BERDataFieldStringAttribute(int identifier) : base(identifier)
        {
            CodePage = 1251;
        }

        public int CodePage { get; set; }

        public override BERObject Pack(object instance, BERDataFieldSpecialEncdoingRuleAttribute rule = null)
        {
            if (instance == null)
                return null;
            // Any non-null value is encoded through its ToString() text, so a non-string property
            // is stored as its text in CodePage.
            return CreateObject(Encoding.GetEncoding(CodePage).GetBytes(instance.ToString()));
        }

        public override object GetValue(PropertyInfo info, BERObject instance)
        {
            return Encoding.GetEncoding(CodePage).GetString(instance.Data.ToArray());
        }
    }

    /// <summary>
    /// Поле - вложенный объект, его поля кодируются дочерними объектами составного тэга
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class BERDataFieldConstructedAttribute : BERDataFieldAttribute
    {
        public BERDataFieldConstructedAttribute(int identifier) : base(identifier) { }

        public override BERObject Pack(object instance, BERDataFieldSpecialEncdoingRuleAttribute rule = null)
        {
            if (instance == null)
                return null;
            // The nested object's own attributed properties become the children of a constructed
            // object under this field's tag.
            return new BERObject(Identifier, Type, BERConverter.EncodeFields(instance));
        }

        public override object GetValue(PropertyInfo info, BERObject instance)
        {
            // The property type needs a parameterless constructor, and the new instance is filled
            // from the child objects.
            object value = Activator.CreateInstance(info.PropertyType);
            BERConverter.DecodeFields(value, instance.Children);
            return value;
        }
    }

    /// <summary>
    /// Поле - изображение (JPEG). Если задано особое правило, его метод даёт готовые байты.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class BERDataFieldImageAttribute : BERDataFieldAttribute
    {
        public BERDataFieldImageAttribute(int identifier) : base(identifier) { }

        public override BERObject Pack(object instance, BERDataFieldSpecialEncdoingRuleAttribute rule = null)
        {
            if (instance == null)
                return null;
            // Ready-made bytes skip re-encoding. An Image is saved as JPEG, so other formats are
            // converted and JPEG's lossy compression applies.
            if (instance is byte[])
                return CreateObject((byte[])instance);
            Image image = instance as Image;
            if (image == null)
                throw new BERException(string.Format("Неверный тип объекта для формирования BER объекта. Ожидался <Image>/Получен <{0}>", instance.GetType().Name));
            using (MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Jpeg);
                return CreateObject(stream.ToArray());
            }
        }

        public override object GetValue(PropertyInfo info, BERObject instance)
        {
            // Empty data decodes to null rather than to an image.
            if (instance.Data.Length == 0)
                return null;
            // The MemoryStream is not disposed here, because Image.FromStream keeps reading from
            // its stream for the life of the image.
            return Image.FromStream(new MemoryStream(instance.Data.ToArray()));
        }
    }
}
