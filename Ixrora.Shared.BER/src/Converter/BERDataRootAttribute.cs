/*
 * Marks a class with the constructed root tag it is BER-encoded under, taking the identifier from
 * the constructor and using the Application tag class unless Type is set.
 */
using System;

namespace Ixrora.Shared.BER.Converter
{
    /// <summary>
    /// Корневой (составной) тэг класса, кодируемого в BER
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class BERDataRootAttribute : Attribute
    {
        public BERDataRootAttribute(int identifier)
        {
            Identifier = identifier;
            Type = BERTagType.Application;
        }

        public int Identifier { get; set; }

        public BERTagType Type { get; set; }
    }
}
