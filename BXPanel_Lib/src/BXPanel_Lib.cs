/*
 * Wraps calls into a native display-panel library so that LED text panels can be driven over the
 * network. BXPanel_One holds one panel's settings and walks it through a fixed chain: register the
 * screen, create a program, create a text area, add text, then send the data. Each of those
 * methods passes the indexes set by the earlier steps, so the calls must run in that order. On a
 * nonzero library code each method throws with the message from BXPanel_Envelope.GetErrorMessage.
 * BXPanel_Assembly is a singleton that reads app.config in Init and keeps its panels in a list
 * keyed by network IP.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BXPanel_Lib
{
    /// <summary>
    /// Settings and lifecycle state for one panel. Here screenNo, programNo and areaNo are -1 until
    /// their matching library call succeeds, and they go back to -1 when the matching delete
    /// succeeds.
    /// </summary>
    public class BXPanel_One
    {
        /// <summary>
        /// BXPanel.controlType
        /// </summary>
        public string controlType { get; set; }
        /// <summary>
        /// Номер табло, для устройства всегда 1
        /// </summary>
        public int screenNo { get; set; }  //always 1
        /// <summary>
        /// Размер табло по длине
        /// </summary>
        public int width { get; set; }
        /// <summary>
        /// Размер табло по высоте
        /// </summary>
        public int height { get; set; }
        /// <summary>
        /// Сетевой адрес
        /// </summary>
        public string networkIP { get; set; }
        /// <summary>
        /// Сетевой порт
        /// </summary>
        public int networkPort { get; set; }
        /// <summary>
        /// Установка яркости свечения
        /// </summary>
        public int light { get; set; }
        /// <summary>
        /// Индекс программы демонстрации
        /// </summary>
        public int programNo { get; set; }
        /// <summary>
        /// Идентификатор области на табло, для устройства всегда 0  (позиция вывода смешения)
        /// </summary>
        public int areaNo { get; set; }  //always 0
        /// <summary>
        /// Установка имени шрифта
        /// </summary>
        public string fontName { get; set; }
        /// <summary>
        /// Установка высоты шрифта
        /// </summary>
        public int fontSize { get; set; }
        /// <summary>
        /// Установка жирности шрифта
        /// </summary>
        public bool bold { get; set; }
        /// <summary>
        /// IP сервера ретрасляции
        /// </summary>
        public string tranServerIP  { get; set; }
        /// <summary>
        /// Файл состояния экрана
        /// </summary>
        public string statusFile { get; set; }
        /// <summary>
        /// Guard flag around SendScreenInfo. It is set just before the send and cleared as soon as
        /// the call returns. While it is set, the reset and light sends are skipped silently, but
        /// PanelSendData throws "busy".
        /// </summary>
        private bool m_bSendBusy { get; set; }
        /// <summary>
        /// Transport mode passed to AddScreen. It is set only in the constructor, so PanelAddScreen
        /// always sees the value 2.
        /// </summary>
        private int sendMode { get; set; }

        public BXPanel_One()
        {
            m_bSendBusy = false ;
            sendMode = 2;
            // The three indexes start at -1, which FindPanel treats as not ready.
            this.screenNo = -1;
            this.programNo = -1;
            this.areaNo = -1;
        }


        public static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Добавление табло
        /// </summary>
        /// <returns></returns>
        public int PanelAddScreen(int nScreen)
        {
            // Returned to the caller only when it is 0, because any other code is turned into an
            // exception before the return.
            int errCode = 0;

            String type_Code = "";
            String type_id = "";

            int color = 1;

            int reserved = 0;

            String c_Password = "";

            int tranServerPort = 6055;
            String server_Pwd = "<transmit-server-password>";

            string wifiMAC = "";
            string IP_Addr = "192.168.100.1";
            int IP_Port = 5005;

            string wifiMACCom = "192.168.0.152";
            int IP_PortCom = 8120;

            String ssid = "BX-GP000001";

            // Chooses the type code and id for the transport mode. With sendMode fixed at 2, the
            // middle branch is the one that runs.
            if (sendMode == 5 || sendMode == 6) //
            {
                type_Code = "type code";
                type_id = "type id";
            }
            else if (sendMode == 2)
            {
                type_Code = "";
                type_id = "BX-NET000001";
            }
            else
            {
                type_Code = "";
                type_id = "";
            }

            try
            {
                // Cleared before the call, so a failed add leaves the panel marked as unregistered
                // even if it had been registered before.
                this.screenNo = -1;
                // The control type string is looked up in BXPanel_Envelope.controlTypeStrings, and
                // the value at the same position in controlTypes is passed on. Width, height, IP,
                // port, relay server IP and status file come from this object's properties; the
                // other arguments are fixed here.
                errCode = BXPanel.AddScreen(BXPanel_Envelope.controlTypes[Array.IndexOf(BXPanel_Envelope.controlTypeStrings, this.controlType)], nScreen, sendMode, width, height, color,
                    2, 0, 1,
                    0, 0, 0, c_Password,
                    57600, networkIP, networkPort,
                    0, reserved,
                    type_Code, type_id,
                    tranServerIP, tranServerPort, server_Pwd,
                    wifiMAC, IP_Addr, IP_Port, wifiMACCom, IP_PortCom, ssid, statusFile);

                if (errCode != 0)
                {
                    throw new System.Exception(BXPanel_Envelope.GetErrorMessage("AddScreen", errCode));
                }
                else
                {
                    // The screen index is recorded only on success. PanelDeleteScreen and every
                    // program, area and send call use it later.
                    this.screenNo = nScreen;
                }
            }
            catch (System.Exception es)
            {
                throw es;
            }

            return errCode;
        }

        /// <summary>
        /// Удаление табло
        /// </summary>
        /// <returns></returns>
        public int PanelDeleteScreen()
        {
            int errCode = 0;
            try
            {
                // Deletes whatever screen index is stored, even -1 if the screen was never added.
                errCode = BXPanel_Envelope.DeleteScreen(this.screenNo);
                if (errCode != 0)
                {
                    throw new System.Exception(BXPanel_Envelope.GetErrorMessage("DeleteScreen", errCode));
                }
                else
                {
                    this.screenNo = -1;
                }

            }
            catch (System.Exception e)
            {
                throw e;
            }

            return errCode;
        }

        /// <summary>
        /// Сброс табло
        /// </summary>
        /// <returns></returns>
        public int PanelResetScreen()
        {
            int errCode = 0;

            try
            {
                // If another send is in progress, the method returns 0 without rebooting the
                // panel.
                if (!m_bSendBusy)
                {
                    m_bSendBusy = true;

                    // The command code is passed as it stands; the trailing comment gives it as a
                    // reboot.
                    errCode = BXPanel_Envelope.SendScreenInfo(this.screenNo, 41471, 0); //reboot Panel

                    m_bSendBusy = false;
                    if (errCode != 0)
                    {
                        throw new System.Exception(BXPanel_Envelope.GetErrorMessage("ResetScreen", errCode));
                    }
                }
            }
            catch (System.Exception e)
            {
                throw e;
            }
            return errCode;
        }

        /// <summary>
        /// Установка яркости свечения
        /// </summary>
        /// <param name="light">яркость свечения</param>
        /// <returns></returns>
        public int PanelScreenAdjustLight(int light)
        {
            int errCode = 0;
            try
            {
                // Stores the brightness setting in the library for the current screen. Only the
                // light argument varies; the light property is neither read nor updated here.
                errCode = BXPanel_Envelope.SetScreenAdjustLight(this.screenNo, 0, light, 7, 0, 1,
                    11, 0, 5, 12, 0, 8, 14, 0, 14);
                if (errCode != 0)
                {
                    throw new System.Exception(BXPanel_Envelope.GetErrorMessage("SetScreenAdjustLight", errCode));
                }

                // The adjustment above always runs. Only the send that pushes it to the panel is
                // skipped when busy, and in that case the method returns 0.
                if (!m_bSendBusy)
                {
                    m_bSendBusy = true;

                    errCode = BXPanel_Envelope.SendScreenInfo(this.screenNo, 41722, 0); // set panel light

                    m_bSendBusy = false;

                    if (errCode != 0)
                    {
                        throw new System.Exception(BXPanel_Envelope.GetErrorMessage("SendScreenInfo", errCode));
                    }
                }

            }
            catch (System.Exception e)
            {
                throw e;
            }
            return errCode;
        }

        /// <summary>
        /// Создание индекса программы вывода табло
        /// </summary>
        /// <returns></returns>
        public int PanelAddScreenProgram(int nProg)
        {
            // Creates the program under the current screen, with every other argument fixed. The
            // library call does not receive nProg; it is only stored as programNo when the call
            // returns 0.
            int errCode = BXPanel.AddScreenProgram(this.screenNo, 0, 0, 65535, 11, 26, 2011, 11, 26, 1, 1, 1, 1, 1, 1, 1, 0, 0, 23, 59);
            if (errCode == 0)
            {
                this.programNo = nProg;
            }
            if (errCode != 0)
            {
                throw new System.Exception(BXPanel_Envelope.GetErrorMessage("AddScreenProgram", errCode));
            }
            return errCode;
        }

        /// <summary>
        /// Удаление индекса программы вывода табло
        /// </summary>
        /// <returns></returns>
        public int PanelDeleteScreenProgram()
        {
            // Deletes the stored program index. On failure programNo keeps its value, so the
            // delete can be retried.
            int errCode = BXPanel_Envelope.DeleteScreenProgram(this.screenNo, this.programNo);
            if (errCode == 0)
            {
                this.programNo = -1;
            }
            if (errCode != 0)
            {
                throw new System.Exception(BXPanel_Envelope.GetErrorMessage("DeleteScreenProgram", errCode));
            }
            return errCode;
        }

        /// <summary>
        /// Создание области вывода данных в индексе программы
        /// </summary>
        /// <returns></returns>
        public int PanelAddScreenProgramArea(int nArea)
        {
            // The text area covers the whole panel, from the origin (0, 0) to the configured width
            // and height. It is created in the current program, so PanelAddScreenProgram must have
            // succeeded first.
            int errCode = BXPanel.AddScreenProgramBmpTextArea(this.screenNo, this.programNo,
                0, 0, this.width, this.height);
            if (errCode == 0)
            {
                this.areaNo = nArea;
            }
            if (errCode != 0)
            {
                throw new System.Exception(BXPanel_Envelope.GetErrorMessage("AddScreenProgramBmpTextArea", errCode));
            }
            return errCode;
        }

        /// <summary>
        /// Удаление области вывода данных в индексе программы
        /// </summary>
        /// <returns></returns>
        public int PanelDeleteScreenProgramArea()
        {
            // Deletes the stored area index. areaNo is reset only when the library returns 0.
            int errCode = BXPanel_Envelope.DeleteScreenProgramArea(this.screenNo, this.programNo, this.areaNo);
            if (errCode == 0)
            {
                this.areaNo = -1;
            }
            if (errCode != 0)
            {
                throw new System.Exception(BXPanel_Envelope.GetErrorMessage("DeleteScreenProgramArea", errCode));
            }
            return errCode;
        }

        /// <summary>
        /// Вывод текста
        /// </summary>
        /// <returns></returns>
        public int PanelAddText(string textContent, int stunt)
        {
            int errCode = 0;
            try
            {
                // Only the exact empty string is rejected here; every other value goes on to the
                // library.
                if (textContent == string.Empty)
                {
                    throw new System.Exception("Пустая строка");
                }
                // The text goes into the current screen, program and area using this panel's font
                // name and size. The bold flag is mapped to 1 or 0, and stunt is passed through as
                // it is.
                errCode = BXPanel_Envelope.AddScreenProgramAreaBmpTextText(this.screenNo, this.programNo, this.areaNo,
                    textContent, 1, 1, 0, this.fontName, this.fontSize, this.bold? 1 : 0, 0, 0, 255, stunt, 60, 2, 0, 0);
                if (errCode != 0)
                {
                    throw new System.Exception(BXPanel_Envelope.GetErrorMessage("AddScreenProgramAreaBmpTextText", errCode));
                }
            }
            catch (System.Exception e)
            {
                throw e;
            }
            return errCode;
        }

        /// <summary>
        /// Передача данных табло
        /// </summary>
        /// <returns></returns>
        public int PanelSendData()
        {
            int errCode = 0;
            try
            {
                if (!m_bSendBusy)
                {
                    m_bSendBusy = true;

                    // Pushes everything built by the earlier calls to the panel. The code is
                    // passed as it stands; the trailing comment gives it as a send.
                    errCode = BXPanel_Envelope.SendScreenInfo(this.screenNo, 41456, 0) ; //send data to Panel

                    m_bSendBusy = false;

                    if (errCode != 0)
                    {
                        throw new System.Exception(BXPanel_Envelope.GetErrorMessage("SendScreenInfo", errCode));
                    }
                }
                else
                {
                    // Unlike the reset and light sends, an overlapping data send is reported to
                    // the caller instead of skipped.
                    throw new System.Exception("busy");
                }

            }
            catch (System.Exception e)
            {
                throw e;
            }

            return errCode;
        }
    }
    /// <summary>
    /// Process-wide registry of panels. It holds the config-derived defaults used for new panels
    /// and owns the BXPanel instance that loads and unloads the library.
    /// </summary>
    public class BXPanel_Assembly
    {
        /// <summary>
        /// Created when the type initializes. The constructor is private, so GetInstance is the
        /// only way to reach it.
        /// </summary>
        private static readonly BXPanel_Assembly instance = new BXPanel_Assembly();
        //свойства для хранения настроек
        public String BX_controlType { get; set; }
        public Int32 BX_width { get; set; }
        public Int32 BX_height { get; set; }
        public Int32 BX_defaultPort { get; set; }
        public Int32 BX_light { get; set; }
        public String BX_fontName { get; set; }
        public Int32 BX_fontSize { get; set; }
        public Boolean BX_bold { get; set; }
        public String BX_tranServerIP { get; set; }
        public Int32 BX_tranServerPort { get; set; }
        public String BX_ScreenStatusFile { get; set; }

        public BXPanel bXPanel;
        /// <summary>
        /// At most one entry per networkIP when entries are added through either AddPanel overload,
        /// because both check for the IP first.
        /// </summary>
        private List<BXPanel_One> assembly;

        public static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Native memory released with Marshal.FreeHGlobal in Leave; it must have been allocated
        /// that way if it is set.
        /// </summary>
        public IntPtr handle;

        private BXPanel_Assembly()
        {
            this.assembly = new List<BXPanel_One>();
            this.bXPanel = new BXPanel();
        }

        public static BXPanel_Assembly GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Clears the registry, initializes the library with hndl, then reads each BX.* key from
        /// app.config. Each numeric parse is wrapped so a bad value throws a message naming the
        /// key. It ends by calling UnInitializeLib and ignoring any exception that throws.
        /// </summary>
        public void Init(IntPtr hndl)
        {
            this.assembly.Clear();
            int e = GetInstance().bXPanel.InitializeLib(hndl);
            if (e != 0)
            {
                logger.Error("Ошибка инициализации библиотеки: {}" + BXPanel_Envelope.GetErrorMessage("InitializeLib", e));
                throw new System.Exception("Ошибка инициализации библиотеки BXPanel " + BXPanel_Envelope.GetErrorMessage("InitializeLib", e));
            }

            this.BX_controlType = System.Configuration.ConfigurationManager.AppSettings["BX.controlType"];
            try
            {
                // Convert.ToInt32 returns 0 for a missing key, so an absent BX.width gives width 0
                // instead of an error.
                this.BX_width = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["BX.width"]);
            }
            catch (System.Exception eu)
            {
                throw new System.Exception("Неверный формат BX_width в app.config: " + eu.Message);
            }
            try
            {
                this.BX_height = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["BX.height"]);
            }
            catch (System.Exception eu)
            {
                throw new System.Exception("Неверный формат BX.height в app.config: " + eu.Message);
            }
            try
            {
                this.BX_defaultPort = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["BX.defaultPort"]);
                // Checks digit count, not range. For example, 5005 gives "5005" and passes, while
                // a missing key gives 0, whose text "0" has length 1, so it throws.
                if (this.BX_defaultPort.ToString().Length != 4)
                {
                    throw new System.Exception("Неверный формат BX.defaultPort в app.config: должно быть 4 цифры");
                }
            }
            catch (System.Exception eu)
            {
                throw new System.Exception("Неверный формат BX.defaultPort в app.config: " + eu.Message);
            }
            try
            {
                // Accepts 1 through 16. For example, 0 or 17 throws, and the message is wrapped
                // again by the catch below.
                this.BX_light = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["BX.light"]);
                if (this.BX_light < 1 || this.BX_light > 16)
                {
                    throw new System.Exception("Неверный формат BX.light в app.config: должно быть от 1 до 16");
                }
            }
            catch (System.Exception eu)
            {
                throw new System.Exception("Неверный формат BX.light в app.config: " + eu.Message);
            }
            this.BX_fontName = System.Configuration.ConfigurationManager.AppSettings["BX.fontName"];
            try
            {
                this.BX_fontSize = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["BX.fontSize"]);
            }
            catch (System.Exception eu)
            {
                throw new System.Exception("Неверный формат BX.fontSize в app.config: " + eu.Message);
            }
            // Bold is on only for the exact text "On"; "on", "true" or a missing key all give
            // false.
            this.BX_bold = System.Configuration.ConfigurationManager.AppSettings["BX.isBold"] == "On";
            this.BX_tranServerIP = System.Configuration.ConfigurationManager.AppSettings["BX.tranServerIP"];
            try
            {
                this.BX_tranServerPort = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["BX.tranServerPort"]);
                if (this.BX_tranServerPort.ToString().Length != 4)
                {
                    throw new System.Exception("Неверный формат BX.tranServerPort в app.config: должно быть 4 цифры");
                }
            }
            catch (System.Exception eu)
            {
                throw new System.Exception("Неверный формат BX_tranServerPort в app.config: " + eu.Message);
            }
            this.BX_ScreenStatusFile = System.Configuration.ConfigurationManager.AppSettings["BX.ScreenStatusFile"];


            try
            {
                GetInstance().bXPanel.UnInitializeLib();
            }
            catch
            { }

        }

        /// <summary>
        /// Empties the registry, then unloads the library and frees handle. Any exception from
        /// either step is swallowed.
        /// </summary>
        public void Leave()
        {
            this.assembly.Clear();
            try
            {
                GetInstance().bXPanel.UnInitializeLib();
                System.Runtime.InteropServices.Marshal.FreeHGlobal(handle);
            }
            catch
            { }
        }

        /// <summary>
        /// Requires a positive screenNo, which PanelAddScreen or AddPanel(string) would have set.
        /// If a panel with the same IP is already listed, the new object is not added.
        /// </summary>
        public bool AddPanel(BXPanel_One one)
        {
            if (one.screenNo <= 0)
            {
                throw new System.Exception("Ошибка: screenNo <= 0");
            }
            if (this.assembly.Exists(o => one.networkIP == o.networkIP) == false)
            {
                this.assembly.Add(one);
            }
            return false;
        }

        /// <summary>
        /// Makes sure the IP has a ready entry. If a complete entry already exists, nothing
        /// changes. Otherwise a missing entry is created from the config defaults, with port 0
        /// replaced by BX_defaultPort, and the indexes are then set to 1, 0 and 0. No library call
        /// is made here.
        /// </summary>
        public bool AddPanel(string IP, int port = 0)
        {
            bool result = false;
            try
            {
                if (!this.assembly.Exists(o => o.networkIP == IP
                    && o.programNo >= 0
                    && o.areaNo >= 0
                    && o.screenNo > 0)
                    )
                {
                    if (!this.assembly.Exists(o => o.networkIP == IP))
                    {
                        this.assembly.Add(new BXPanel_One()
                        {
                            controlType = this.BX_controlType,
                            width = this.BX_width,
                            height = this.BX_height,
                            networkPort = (port != 0 ? port : this.BX_defaultPort),
                            networkIP = IP,
                            light = this.BX_light,
                            fontName = this.BX_fontName,
                            fontSize = this.BX_fontSize,
                            bold = this.BX_bold,
                            screenNo = -1,
                            areaNo = -1,
                            programNo = -1
                        });
                    }

                    // Always finds an entry, because the branch above has just ensured one exists
                    // for this IP.
                    BXPanel_One one = this.assembly.Find(o => o.networkIP == IP);

                    // These values make the entry pass FindPanel's check of screenNo > 0,
                    // programNo >= 0 and areaNo >= 0.
                    one.screenNo = 1;
                    one.programNo = 0;
                    one.areaNo = 0;
                }
                result = true;
            }
            catch (Exception e)
            {
                logger.Error("Ошибка добавления табло по адресу + " + IP + ": " + e.Message);
                throw e;
            }


            return result;
        }

        /// <summary>
        /// Returns true when no panel has this IP, since err stays 0.
        /// </summary>
        public bool RemovePanel(String IP)
        {
            int err = 0;
            try
            {
                BXPanel_One one = this.assembly.Find(o => o.networkIP == IP);
                if (one != null)
                {
                    // The library delete runs first. If it throws, the entry stays in the registry
                    // and the exception is logged and rethrown.
                    err = one.PanelDeleteScreen();
                    this.assembly.Remove(one);
                }
            }
            catch (Exception e)
            {
                logger.Error("Ошибка удаления табло по адресу + " + IP + ": " + e.Message);
                throw e;
            }
            return err == 0;
        }

        /// <summary>
        /// Returns null both for an unknown IP and for a panel whose indexes are not all set. For
        /// example, an entry with screenNo -1 is not returned.
        /// </summary>
        public BXPanel_One FindPanel(String IP)
        {
            return this.assembly.Find(o => o.networkIP == IP
                && o.programNo >= 0
                && o.areaNo >= 0
                && o.screenNo > 0);
        }
    }
}
