using BXPanel_Lib;
using NLog;
using System;

namespace BXPanel_Lib
{
    /// <summary>
    /// Класс общения с Табло
    /// </summary>
    public class BXPanel_Bridge
    {
        /// <summary>
        /// Объект для записи журнала
        /// </summary>
        public static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Зарегистрировать экран
        /// IP - адрес табло
        /// port - порт (по умолчанию берется 9520)
        /// </summary>
        public static BXPanel_Result attachPanel(string IP, int port = 0)
        {
            // It starts as an unfinished operation (resultCode 0, errorCode 1). If AddPanel
            // returns false without throwing, this is what the caller gets back.
            var o = new BXPanel_Result { resultCode = 0, errorCode = 1, errorMessage = "Незавершенная операция регистрации табло" }; //СООБЩЕНИЕ ОБ ОШИБКЕ

            try
            {
                if (BXPanel_Lib.BXPanel_Assembly.GetInstance().AddPanel(IP, port))
                {
                    // resultCode 2 together with errorCode 0 is the only success state, and all
                    // three methods use it.
                    o.resultCode = 2;
                    o.errorCode = 0;
                    o.errorMessage = "";
                }
            }
            catch (Exception e)
            {
                o.resultCode = 1;
                o.errorCode = 1;
                o.errorMessage = "Ошибка регистрации табло: " + e.Message;
                return o;
            }

            return o;
        }

        /// <summary>
        /// Отключиться от табло
        /// IP - адрес табло
        /// </summary>
        public static BXPanel_Result detachPanel(string IP)
        {
            var o = new BXPanel_Result { resultCode = 0, errorCode = 1, errorMessage = "Незавершенная операция отключения табло" }; //СООБЩЕНИЕ ОБ ОШИБКЕ

            try
            {
                // As with attachPanel, if RemovePanel returns false the caller gets resultCode 0
                // rather than an error code.
                if (BXPanel_Lib.BXPanel_Assembly.GetInstance().RemovePanel(IP))
                {
                    o.resultCode = 2;
                    o.errorCode = 0;
                    o.errorMessage = "";
                }
            }
            catch (Exception e)
            {
                o.resultCode = 1;
                o.errorCode = 1;
                o.errorMessage = "Ошибка отключения табло: " + e.Message;
                return o;
            }

            return o;
        }

        /// <summary>
        /// Послать данные на табло
        /// IP - адрес табло
        /// mode - режим вывода ticker(с прокруткой) или static 
        /// text - текст для вывода на табло
        /// port - порт (по умолчанию берется 9520 или то, что уже было зарегистрировано)
        /// controller - тип контроллера (по умолчанию берется из зарегистрированного табло или “10*10Color”)
        /// width - ширина экрана в точках (по умолчанию берется из зарегистрированного табло)
        /// height - высота экрана в точках (по умолчанию берется из зарегистрированного табло)
        /// light - яркость (по умолчанию берется из зарегистрированного табло)
        /// font - шрифт выводимого текста (по умолчанию Arial)
        /// fontSize - размер выводимого текста (по умолчанию берется высота экрана)
        /// bold - признак шрифта: 1 - жирный (по умолчанию 0)
        /// </summary>
        public static BXPanel_Result sendMessage(
            string IP,
            int mode,
            string text,
            int port = 0,
            string controller = "",
            int width = 0,
            int height = 0,
            int light = 0,
            string font = "",
            int fontSize = 0,
            int bold = 0)
        {
            // Result codes: 0 means the send never finished, 1 means an exception was caught, and
            // 2 means success with errorCode 0. If UnInitializeLib returns non-zero, the send can
            // still end with code 0.
            var o = new BXPanel_Result { resultCode = 0, errorCode = 1, errorMessage = "Незавершенная операция вывода на табло" }; //СООБЩЕНИЕ ОБ ОШИБКЕ

            try
            {
                // The whole message text is logged on every send.
                logger.Info("*** Посылка сообщения " + text + " на адрес " + IP);
                // регистрируем Экран, если его еще не было
                if (!BXPanel_Lib.BXPanel_Assembly.GetInstance().AddPanel(IP, port))
                {
                    // ошибка регистрации Экрана
                    throw new Exception("Ошибка регистрации табло");
                }

                // подготовка данных
                int ResultValue;
                // ResultValue carries the library return code from step to step. Each step runs
                // only while it is 0.
                ResultValue = 0;

                // получаем экран
                var panel = BXPanel_Lib.BXPanel_Assembly.GetInstance().FindPanel(IP);
                // AddPanel has just succeeded, but the lookup by IP is checked again before any of
                // panel's fields are read.
                if (panel == null)
                {
                    // ошибка регистрации
                    throw new Exception("Табло не зарегистрировано");
                }

                //Инициализация
                if (ResultValue == 0)
                    ResultValue = BXPanel_Lib.BXPanel_Assembly.GetInstance().bXPanel.InitializeLib(System.IntPtr.Zero);

                /// Обработка ошибок
                if (ResultValue != 0)
                {
                    // From here on, every failure throws to the outer catch. That catch
                    // uninitialises the library and returns resultCode 1 with the step's message
                    // appended.
                    throw new Exception(BXPanel_Lib.BXPanel_Envelope.GetErrorMessage("Initialize", ResultValue));
                }
                
                // Each value passed in that is empty or <= 0 falls back to the setting stored on
                // the registered panel.
                logger.Info("*** Добавление экрана");
                /// Добавление экрана
                if (ResultValue == 0)
                    ResultValue = BXPanel_Lib.BXPanel_Assembly.GetInstance().bXPanel.AddScreenLib(
                        (string.IsNullOrEmpty(controller) ? panel.controlType : controller), // ControlType
                        panel.screenNo, // ScreenNO
                        (width <= 0 ? panel.width : width), // Width
                        (height <= 0 ? panel.height : height), // Height
                        panel.networkIP, // IP
                        panel.networkPort //Port
                        );

                /// Обработка ошибок
                if (ResultValue != 0 &&
                    ResultValue != 248
                    )
                {
                    // AddScreenLib returning 248 is not treated as a failure, so a screen the
                    // library already holds does not stop the send. ResultValue is reset to 0
                    // right after so the next steps still run.
                    throw new Exception(BXPanel_Lib.BXPanel_Envelope.GetErrorMessage("AddScreen", ResultValue));
                }

                ResultValue = 0;

                logger.Info("*** Изменение яркости экрана");
                /// Изменение яркости экрана
                if (ResultValue == 0)
                    ResultValue = BXPanel_Lib.BXPanel_Assembly.GetInstance().bXPanel.SetScreenAdjustLightLib(panel.screenNo, (light <= 0 ? panel.light : light));

                /// Обработка ошибок
                if (ResultValue != 0)
                {
                    // A light of 0 or less sends the registered panel's brightness.
                    throw new Exception(BXPanel_Lib.BXPanel_Envelope.GetErrorMessage("AdjustLight", ResultValue));
                }

                logger.Info("*** Добавление программы на экран");
                /// Добавление программы экрана
                if (ResultValue == 0)
                    ResultValue = BXPanel_Lib.BXPanel_Assembly.GetInstance().bXPanel.AddScreenProgramLib(panel.screenNo);

                /// Обработка ошибок
                if (ResultValue != 0)
                {
                    throw new Exception(BXPanel_Lib.BXPanel_Envelope.GetErrorMessage("AddProgram", ResultValue));
                }

                logger.Info("*** Удаление графической области с указанного экрана");
                /// Удаление графической области с указанного экрана
                if (ResultValue == 0)
                    ResultValue = BXPanel_Lib.BXPanel_Assembly.GetInstance().bXPanel.DeleteScreenProgramAreaLib(
                        panel.screenNo, //  int32 screenId,
                        panel.programNo, //  int32 programId,
                        panel.areaNo //  int32 areaId )
                        );

                /// Обработка ошибок
                if (ResultValue != 0 &&
                    ResultValue != 250
                    )
                {
                    // DeleteScreenProgramAreaLib returning 250 is accepted. This lets a send work
                    // when there is no area to delete yet. The reset on the next line keeps 250
                    // from blocking AddArea.
                    throw new Exception(BXPanel_Lib.BXPanel_Envelope.GetErrorMessage("DeleteArea", ResultValue));
                }

                ResultValue = 0;

                logger.Info("*** Добавление графической области на указанный экран");
                /// Добавление графической области на указанный экран
                if (ResultValue == 0)
                    ResultValue = BXPanel_Lib.BXPanel_Assembly.GetInstance().bXPanel.AddScreenProgramBmpTextAreaLib(
                        panel.screenNo, // (ref int screenId, 
                        panel.programNo, //ref int programId,
                        (width <= 0 ? panel.width : width), // Width (ref int width, 
                        (height <= 0 ? panel.height : height)); //Height ref int height
                /// Обработка ошибок
                if (ResultValue != 0)
                {
                    // The area gets the same width and height fallback as AddScreenLib, so the
                    // area matches the screen size used for this send.
                    throw new Exception(BXPanel_Lib.BXPanel_Envelope.GetErrorMessage("AddArea", ResultValue));
                }

                logger.Info("*** Добавление текста ");

                /// Добавление текста
                if (ResultValue == 0)
                    ResultValue = BXPanel_Lib.BXPanel_Assembly.GetInstance().bXPanel.AddScreenProgramAreaBmpTextTextLib(
                        panel.screenNo, //int screenId,
                        panel.programNo, //int programId,
                        panel.areaNo, //int areaId,
                        text, // string text,
                        (string.IsNullOrEmpty(font) ? panel.fontName : font), //string fontName,
                        (fontSize <= 0 ? panel.fontSize : fontSize), // int fontSize,
                        (bold <= 0 ? panel.bold : bold == 1), // bool bold,
                        mode // moveMode
                        );


                /// Обработка ошибок
                if (ResultValue != 0)
                {
                    // Here bold <= 0 takes the registered panel.bold, and only bold == 1 turns
                    // bold on. Any value of 2 or more turns it off. For example, bold = 0 gives
                    // panel.bold, bold = 1 gives true and bold = 2 gives false.
                    throw new Exception(BXPanel_Lib.BXPanel_Envelope.GetErrorMessage("AddText", ResultValue));
                }


                ResultValue = 0;
                logger.Info("*** Отправка данных");
                /// Отправить данные на экран
                if (ResultValue == 0) //SendAllProgram
                    ResultValue = BXPanel_Lib.BXPanel_Assembly.GetInstance().bXPanel.SendAllProgramLib(panel.screenNo);
                
                /// Обработка ошибок
                if (ResultValue != 0)
                {
                    throw new Exception(BXPanel_Lib.BXPanel_Envelope.GetErrorMessage("SendText", ResultValue));
                }

                try
                {
                    // Uninitialising after a successful upload decides the final result. A
                    // non-zero return leaves resultCode 0, and an exception here is swallowed and
                    // leaves the code from SendAllProgramLib.
                    ResultValue = BXPanel_Lib.BXPanel_Assembly.GetInstance().bXPanel.UnInitializeLib();
                }
                catch { }

                if (ResultValue == 0)
                {
                    o.resultCode = 2;
                    o.errorCode = 0;
                    o.errorMessage = "";
                }
            }
            catch (Exception e)
            {
                try
                {
                    // This call runs even when InitializeLib itself failed. Any exception from it
                    // is swallowed so that it cannot replace the original error message.
                    BXPanel_Lib.BXPanel_Assembly.GetInstance().bXPanel.UnInitializeLib();
                }
                catch { }

                o.resultCode = 1;
                o.errorCode = 1;
                o.errorMessage = "Ошибка вывода на табло: " + e.Message;
                return o;
            }

            return o;
        }
    }
}
