using System;
using System.Reflection;
using Ixrora.Shared.Utils.Collections;
using Ixrora.Shared.Utils.Extensions;

namespace Ixrora.Shared.BER.Converter
{

    /// <summary>
    /// Атрибут для работы с полем типа datetime в формате BCD.
    /// Значением свойства объекта, аннотированного данным атрибутом, должен быть объект типа System.DateTime или System.Nullable[System.DateTime]
    /// <b>Важно:</b> преобразование в данном случае происходит по следующему алгоритму:
    /// Для получения значения даты используются первые 4 байта данных объекта.
    /// Байт Data[0] содержит день (01-31)
    /// Байт Data[1] содержит месяц (01-12)
    /// Байты Data[2],Data[3] содержат год: (Data[2]>>4)*1000+(Data[2]&0xf)*100+(Data[3]>>4)*10+(Data[3]&0xf)
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class BERDataFieldBCDDateAttribute : BERDataFieldAttribute
    {
        /// <summary>
        /// Создание нового экземпляра BCD Date атрибута
        /// </summary>
        /// <param name="identifier"></param>
        public BERDataFieldBCDDateAttribute(int identifier)
            : base(identifier)
        {

        }
        /// <summary>
        /// Метод упаковки BER-TLV объекта из объекта
        /// </summary>
        /// <param name="instance">Объект, значения которого необходимо сериализовать в формат BER</param>
        /// <param name="rule">Правило кодирования данных BER TLV</param>
        /// <returns></returns>
        public override BERObject Pack(object instance, BERDataFieldSpecialEncdoingRuleAttribute rule = null)
        {
            // No TLV object is produced for a null value, so the property is left out of the
            // encoding.
            if(instance == null){
                return null;
            }
            if(!(instance is DateTime) && !(instance is Nullable<DateTime>)){
                throw new BERException(string.Format("Неверный тип объекта для формирования BER объекта. Ожидался <DateTime>/Получен <{0}>", instance.GetType().Name));
            }

            if(instance is Nullable<DateTime>){
                if(!(instance as Nullable<DateTime>).HasValue){
                    return null;
                }
            }

            // Four bytes hold eight BCD digits as day, month and the two halves of the four-digit
            // year.
            CByte data = new byte[4];

            // "ddMMyyyy" always yields eight digits, so byte i takes characters 2i and 2i+1. For
            // example, 25 Dec 2023 gives "25122023", which packs to 25 12 20 23.
            string str = ((DateTime)instance).ToString("ddMMyyyy");
           
            for(int i=0; i < 4; i++)
            {
                // The first digit of each pair goes to the high nibble and the second to the low
                // nibble.
                data[i] = data[i].SetBitRange(7, 4, str.Substring(i*2, 1).ToInt8());
                data[i] = data[i].SetBitRange(0, 3, str.Substring((i*2)+1, 1).ToInt8());
            }

            return new BERObject
                   {
                       Tag = new BERTag {Type = Type, Identifier = Identifier},
                       Data = data
                   };
        }
        /// <summary>
        /// Получение объекта из значения BER-TLV данных
        /// </summary>
        /// <param name="info">Информация о проверяемом объекте</param>
        /// <param name="instance">BER объект</param>
        /// <returns></returns>
        public override object GetValue(PropertyInfo info, BERObject instance)
        {
            if(info == null){
                throw new BERException("Ошибка преобразования BER объекта. Параметр <info> не может быть равен <null>.");
            }
            // Either property type is accepted, because the returned boxed DateTime can be
            // assigned to both.
            if(info.PropertyType != typeof(DateTime) && info.PropertyType != typeof(DateTime?)){
                throw new BERException("Неверный тип свойства объекта для преобразования");
            }
            if (instance==null){
                throw new BERException("Ошибка преобразования BER объекта. Параметр <instance> не может быть равен <null>.");
            }
            // This reads Data[0..3], so the data must hold at least four bytes. Bytes 25 12 20 23
            // give year 2023, month 12 and day 25.
            int year = Int32.Parse(string.Format("{0:D1}{1:D1}{2:D1}{3:D1}", 
                                (instance.Data[2]>>4), (instance.Data[2]&0xF), (instance.Data[3]>>4), (instance.Data[3]&0xF)));

            int month = Int32.Parse(string.Format("{0:D1}{1:D1}",
                                (instance.Data[1]>>4), (instance.Data[1]&0xF)));

            int day = Int32.Parse(string.Format("{0:D1}{1:D1}", 
                                (instance.Data[0]>>4), (instance.Data[0]&0xF)));
            // An impossible day, month or year makes the DateTime constructor throw, not this
            // class.
            return new DateTime(year, month, day);
        }
    }
}
