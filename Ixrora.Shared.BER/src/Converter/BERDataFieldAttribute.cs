using System;
using System.Reflection;
using Ixrora.Shared.Utils.Collections;

namespace Ixrora.Shared.BER.Converter
{
    /// <summary>
    /// Поле класса, кодируемое в BER объект со своим тэгом. FieldIndex задаёт порядок полей,
    /// обязательное поле (IsRequired) должно иметь значение при кодировании.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public abstract class BERDataFieldAttribute : Attribute
    {
        protected BERDataFieldAttribute(int identifier)
        {
            Identifier = identifier;
            Type = BERTagType.Application;
            IsRequired = true;
        }

        public int Identifier { get; set; }

        public BERTagType Type { get; set; }

        public int FieldIndex { get; set; }

        public bool IsRequired { get; set; }

        /// <summary>
        /// Упаковка значения свойства в BER объект; null - поле не кодируется
        /// </summary>
        public abstract BERObject Pack(object instance, BERDataFieldSpecialEncdoingRuleAttribute rule = null);

        /// <summary>
        /// Значение свойства из BER объекта
        /// </summary>
        public abstract object GetValue(PropertyInfo info, BERObject instance);

        /// <summary>
        /// Проверка, что тэг объекта - тэг этого поля
        /// </summary>
        public bool IsMatch(BERTag tag)
        {
            return tag.Identifier == Identifier && tag.Type == Type;
        }

        /// <summary>
        /// Примитивный объект с тэгом поля
        /// </summary>
        protected BERObject CreateObject(CByte data)
        {
            return new BERObject(Identifier, data, Type);
        }
    }

    /// <summary>
    /// Особое правило кодирования: имя метода объекта-владельца, который возвращает байты поля
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class BERDataFieldSpecialEncdoingRuleAttribute : Attribute
    {
        public BERDataFieldSpecialEncdoingRuleAttribute(string methodName)
        {
            MethodName = methodName;
        }

        public string MethodName { get; private set; }
    }
}
