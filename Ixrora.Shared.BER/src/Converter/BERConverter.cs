/*
 * Converts between attribute-annotated objects and BER-TLV bytes by reflection. EncodeBER reads
 * the type's root attribute, packs the annotated properties into a sequence through EncodeFields,
 * and wraps that sequence in one constructed object with the root tag. DecodeBER parses one object
 * from the start of the bytes, checks its tag against the root, and fills a new instance through
 * DecodeFields. Field metadata comes from BERDataFieldInfo.GetFields, and each field's attribute
 * does its own packing and unpacking.
 */
using System;
using System.Linq;
using System.Reflection;
using Ixrora.Shared.Utils.Collections;
using Ixrora.Shared.BER.Converter.Info;

namespace Ixrora.Shared.BER.Converter
{
    /// <summary>
    /// Кодирование объектов в BER-TLV и обратно по атрибутам BERDataRoot/BERDataField
    /// </summary>
    public static class BERConverter
    {
        /// <summary>
        /// Кодирование объекта с атрибутом BERDataRoot
        /// </summary>
        public static CByte EncodeBER(object instance)
        {
            if (instance == null)
                throw new BERException("Ошибка формирования BER объекта. Параметр <instance> не может быть равен <null>.");
            BERDataRootAttribute root = GetRoot(instance.GetType());
            // The constructor used here marks the tag as constructed, so the root always holds the
            // packed fields as children.
            return new BERObject(root.Identifier, root.Type, EncodeFields(instance)).RawValue;
        }

        /// <summary>
        /// Декодирование объекта с атрибутом BERDataRoot
        /// </summary>
        public static T DecodeBER<T>(this CByte data) where T : new()
        {
            // The cast to object makes this a reference comparison, even if CByte defines its own
            // == operator.
            if ((object)data == null || data.Length == 0)
                throw new BERException("Ошибка преобразования BER объекта. Нет данных.");
            BERDataRootAttribute root = GetRoot(typeof(T));
            int index = 0;
            // Only the first object is parsed, and bytes after it are not checked.
            BERObject obj = BERObject.Parse(data, ref index);
            // The identifier and the tag class must both match the root attribute. A matching
            // number in a different class is rejected.
            if (obj.Tag.Identifier != root.Identifier || obj.Tag.Type != root.Type)
                throw new BERException(string.Format("Неверный корневой тэг BER объекта <{0}>. Ожидался тэг {1} класса {2}.", typeof(T).Name, root.Identifier, root.Type));
            T res = new T();
            DecodeFields(res, obj.Children);
            return res;
        }

        /// <summary>
        /// Кодирование полей объекта в последовательность BER объектов
        /// </summary>
        public static BERSequence EncodeFields(object instance)
        {
            BERSequence seq = new BERSequence();
            // Fields are written in the order GetFields returns them, which sets the order of the
            // children in the output.
            foreach (BERDataFieldInfo field in BERDataFieldInfo.GetFields(instance.GetType()))
            {
                object value = field.Property.GetValue(instance, null);
                if (field.Rule != null)
                {
                    // GetMethod with Type.EmptyTypes finds only a public parameterless method. Its
                    // return value replaces the property value before packing.
                    MethodInfo method = instance.GetType().GetMethod(field.Rule.MethodName, Type.EmptyTypes);
                    if (method == null)
                        throw new BERException(string.Format("Не найден метод кодирования <{0}> поля <{1}>.", field.Rule.MethodName, field.Property.Name));
                    value = method.Invoke(instance, null);
                }
                // A null from Pack means there is nothing to write. A required field then throws,
                // and an optional one is left out of the sequence.
                BERObject obj = field.Attribute.Pack(value, field.Rule);
                if (obj == null)
                {
                    if (field.Attribute.IsRequired)
                        throw new BERException(string.Format("Не задано обязательное поле <{0}> объекта <{1}>.", field.Property.Name, instance.GetType().Name));
                    continue;
                }
                seq.Add(obj);
            }
            return seq;
        }

        /// <summary>
        /// Заполнение полей объекта из последовательности BER объектов; объекты с чужими тэгами пропускаются
        /// </summary>
        public static void DecodeFields(object instance, BERSequence children)
        {
            var fields = BERDataFieldInfo.GetFields(instance.GetType());
            foreach (BERObject child in children)
            {
                // The first field whose attribute matches the child tag wins. Children with
                // unknown tags, and properties without a setter, are skipped without an error.
                BERDataFieldInfo field = fields.FirstOrDefault(f => f.Attribute.IsMatch(child.Tag));
                if (field != null && field.Property.CanWrite)
                    field.Property.SetValue(instance, field.Attribute.GetValue(field.Property, child), null);
            }
        }

        private static BERDataRootAttribute GetRoot(Type type)
        {
            // Passing true lets an attribute declared on a base type count, and the first one
            // found is used.
            BERDataRootAttribute root = (BERDataRootAttribute)type.GetCustomAttributes(typeof(BERDataRootAttribute), true).FirstOrDefault();
            if (root == null)
                throw new BERException(string.Format("Тип <{0}> не отмечен атрибутом BERDataRoot.", type.Name));
            return root;
        }
    }
}
