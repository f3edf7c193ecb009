using Ixrora.Policy.Smartcard.Pinpad;

namespace Ixrora.Policy.Smartcard
{
  /// <summary>
  /// Действие выполняемое при необходимости отменить ввод ПИН-кода, но в общем случае, если пользователь желает отменить действие
  /// </summary>
  /// <param name="CheckForFeature">Проверять состояние устройства на возможность подачи этой команды</param>
  public delegate void VerifyPINCancelEventHandler(bool CheckForFeature = true);
  public class VerifyPINArguments
  {

    public VerifyPINArguments()
    {
      // The pin pad is the default, and the PIN is then typed on the device instead of taken from
      // PinValue.
      UsePinpad = true;
    }

    /// <summary>
    /// Воспользоваться поддержкой пин-пада если он доступен
    /// </summary>
    public bool UsePinpad
    {
      get;
      set;
    }

    /// <summary>
    /// Обработчик события ввода нажатия клавиши (работает только при использовании пинпада)
    /// </summary>
    public EnteredDigitEventHandler EnteredDigitHandler
    {
      get;
      set;
    }

    /// <summary>
    /// Обработчик события подтверждения отмены ввода (работает только при использовании пинпада)
    /// </summary>
    public VerifyPINCancelEventHandler CancelHandler
    {
      // This is set by VerifyPIN when the pin pad is used. The caller calls it to abort entry.
      get;
      set; 
    }

    /// <summary>
    /// Значение пин-кода
    /// </summary>
    public string PinValue
    {
      // This is used only when UsePinpad is false. Null is read as empty.
      get;
      set;
    }

    /// <summary>
    /// Базовый таймаут (работает только при использовании пинпада)
    /// </summary>
    public byte BaseTimeout
    {
      get;
      set;
    }

    /// <summary>
    /// Таймаут нажатия первой клавиши (работает только при использовании пинпада)
    /// </summary>
    public byte FirstKeyStrokeTimeout
    {
      get;
      set;
    }
  }
}
