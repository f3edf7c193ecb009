/*
 * Wraps a display-board library. Two parallel arrays pair controller names with library codes by
 * index, and GetErrorMessage turns a library return code into a readable message prefixed with the
 * operation name. The remaining methods pass their arguments straight to BXPanel and return its
 * int status unchanged; callers can hand that status to GetErrorMessage.
 */
using System;

namespace BXPanel_Lib
{
    /// <summary>
    /// Обертка вызовов библиотеки табло (BXPanel): типы контроллеров и тексты кодов ошибок
    /// </summary>
    public static class BXPanel_Envelope
    {
        /// <summary>
        /// Имена типов контроллеров (BX.controlType) и их коды в библиотеке, по тем же индексам
        /// </summary>
        public static readonly string[] controlTypeStrings = { "BX-5E1", "BX-5E2", "BX-5E3", "BX-6E1", "BX-6E2", "BX-6E3" };
        /// <summary>
        /// Both arrays must keep the same length and order, because entry i of one matches entry i
        /// of the other. For example, index 3 pairs "BX-6E1" with 0x0601.
        /// </summary>
        public static readonly int[] controlTypes = { 0x0501, 0x0502, 0x0503, 0x0601, 0x0602, 0x0603 };

        /// <summary>
        /// Текст ошибки библиотеки по ее коду, с именем операции
        /// </summary>
        public static string GetErrorMessage(string operation, int errorCode)
        {
            string text;
            // Only the codes listed here have their own text, and any other code falls to the
            // default. For example, ("send", 253) gives "send: нет связи с табло (код 253)".
            switch (errorCode)
            {
                // Zero has its own text, so a success code can also be formatted without special
                // handling.
                case 0: text = "нет ошибки"; break;
                case 247: text = "экран с таким номером не найден"; break;
                case 248: text = "экран с таким номером уже есть"; break;
                case 249: text = "программа не найдена"; break;
                case 250: text = "область не найдена"; break;
                case 251: text = "неверный параметр"; break;
                case 252: text = "библиотека не инициализирована"; break;
                case 253: text = "нет связи с табло"; break;
                case 254: text = "табло не ответило"; break;
                default: text = "неизвестная ошибка"; break;
            }
            // The numeric code is always appended, so a message built from the default text still
            // shows the actual value.
            return operation + ": " + text + " (код " + errorCode + ")";
        }

        /// <summary>
        /// Each wrapper returns the library status as is; 0 is the success code according to the
        /// table above.
        /// </summary>
        public static int DeleteScreen(int screenNo) => BXPanel.DeleteScreen(screenNo);

        public static int SendScreenInfo(int screenNo, int command, int reserved) =>
            BXPanel.SendScreenInfo(screenNo, command, reserved);

        /// <summary>
        /// The four hour, minute and light triples are forwarded in the same order; they are plain
        /// ints, so swapped arguments still compile.
        /// </summary>
        public static int SetScreenAdjustLight(int screenNo, int adjustType, int light,
            int hour1, int minute1, int light1, int hour2, int minute2, int light2,
            int hour3, int minute3, int light3, int hour4, int minute4, int light4) =>
            BXPanel.SetScreenAdjustLight(screenNo, adjustType, light, hour1, minute1, light1,
                hour2, minute2, light2, hour3, minute3, light3, hour4, minute4, light4);

        public static int DeleteScreenProgram(int screenNo, int programNo) =>
            BXPanel.DeleteScreenProgram(screenNo, programNo);

        public static int DeleteScreenProgramArea(int screenNo, int programNo, int areaNo) =>
            BXPanel.DeleteScreenProgramArea(screenNo, programNo, areaNo);

        /// <summary>
        /// The arguments are forwarded by position, and most are ints, so the order must match
        /// BXPanel's signature exactly.
        /// </summary>
        public static int AddScreenProgramAreaBmpTextText(int screenNo, int programNo, int areaNo, string text,
            int singleLine, int newLine, int alignment, string fontName, int fontSize, int bold, int italic,
            int underline, int fontColor, int stunt, int runSpeed, int showTime, int reserved1, int reserved2) =>
            BXPanel.AddScreenProgramAreaBmpTextText(screenNo, programNo, areaNo, text, singleLine, newLine,
                alignment, fontName, fontSize, bold, italic, underline, fontColor, stunt, runSpeed, showTime,
                reserved1, reserved2);
    }
}
