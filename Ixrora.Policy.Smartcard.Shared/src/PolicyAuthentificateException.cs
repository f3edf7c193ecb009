/*
 * Reports a failed authentication of a policy card under one fixed message, keeping the underlying
 * error as the inner exception.
 */
using System;

namespace Ixrora.Policy.Smartcard.Shared
{
    public class PolicyAuthentificateException : PolicyCardException
    {
        public PolicyAuthentificateException(Exception innerException) :
            base("Ошибка аутентификации карты полиса ОМС", innerException) { }
    }
}
