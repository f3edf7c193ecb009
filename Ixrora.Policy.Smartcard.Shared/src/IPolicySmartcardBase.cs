using Ixrora.Policy.Smartcard.Data;

namespace Ixrora.Policy.Smartcard.Shared
{
    /// <summary>
    /// Типы приложений на карте ОМС
    /// </summary>
    public enum PolicyApplication 
    { 
        /// <summary>
        /// Общее приложение
        /// </summary>
        Root, 
         
        /// <summary>
        /// Приложение "Страховая компания"
        /// </summary>
        INS, 

        /// <summary>
        /// Приложение "Владелец карты"
        /// </summary>
        ID 
    }

    /// <summary>
    /// Интерфейс для работы с картой полиса ОМС
    /// </summary>
    public interface IPolicySmartcardBase
    {        
        /// <summary>
        /// Выбор приложения 
        /// </summary>
        /// <param name="app">Тип приложения</param>
        void SelectApplication(PolicyApplication app);

        /// <summary>
        /// Получение CardId
        /// </summary>
        CardID GetCardID();

        /// <summary>
        /// Получение ICCID
        /// </summary>
        ICCID GetICCD();

        /// <summary>
        /// Получение информации о безопасности
        /// </summary>
        SecurityInformation GetSecurityInformation();

        /// <summary>
        /// Получение информации о владельце
        /// </summary>
        OwnerInformation GetOwnerInformation();

        /// <summary>
        /// Получение информации о текущей СМО
        /// </summary>
        SMOInformation GetCurrentSMOInformation();

    }
}
