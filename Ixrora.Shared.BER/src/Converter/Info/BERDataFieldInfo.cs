using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ixrora.Shared.BER.Converter.Info
{
    /// <summary>
    /// Свойство класса вместе с его BER атрибутами
    /// </summary>
    public class BERDataFieldInfo
    {
        public PropertyInfo Property { get; private set; }

        public BERDataFieldAttribute Attribute { get; private set; }

        public BERDataFieldSpecialEncdoingRuleAttribute Rule { get; private set; }

        /// <summary>
        /// Поля типа с BER атрибутами в порядке FieldIndex (при равных индексах - в порядке объявления)
        /// </summary>
        public static List<BERDataFieldInfo> GetFields(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => new BERDataFieldInfo
                {
                    Property = p,
                    Attribute = (BERDataFieldAttribute)p.GetCustomAttributes(typeof(BERDataFieldAttribute), true).FirstOrDefault(),
                    Rule = (BERDataFieldSpecialEncdoingRuleAttribute)p.GetCustomAttributes(typeof(BERDataFieldSpecialEncdoingRuleAttribute), true).FirstOrDefault()
                })
                .Where(f => f.Attribute != null)
                .OrderBy(f => f.Attribute.FieldIndex)
                .ToList();
        }
    }
}
