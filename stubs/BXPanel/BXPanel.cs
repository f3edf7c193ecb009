// Stand-in for BXPanel, the class of the LED board maker's SDK (a vendor device library that is
// not here). Only the members BXPanel_Lib calls. It keeps the screens, programs and areas
// the calls build, answers with error codes as the SDK does, and on "send data to panel" sends
// each area's text, font, size and the screen's light to the board at the screen's network IP and
// port over TCP: lines "key=value", a frame ends with a line "."; the board answers "OK".
// Only the network send mode (2) is served; no other address given to AddScreen is contacted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

public class BXPanel
{
    // SDK error codes (BXPanel_Envelope.GetErrorMessage in BXPanel_Lib names them).
    const int OK = 0, NoScreen = 247, ScreenExists = 248, NoProgram = 249, NoArea = 250,
        BadParameter = 251, NotInitialized = 252, NetworkError = 253, NoAnswer = 254;
    // SendScreenInfo commands.
    const int SendPrograms = 41456, SendLight = 41722, Reboot = 41471;
    const int NetworkMode = 2;

    static readonly string[] controllerNames = { "BX-5E1", "BX-5E2", "BX-5E3", "BX-6E1", "BX-6E2", "BX-6E3" };
    static readonly int[] controllerCodes = { 0x0501, 0x0502, 0x0503, 0x0601, 0x0602, 0x0603 };

    class Area { public int X, Y, Width, Height, FontSize, Bold, Stunt; public string Text, FontName; }
    class Program { public SortedDictionary<int, Area> Areas = new SortedDictionary<int, Area>(); }
    class Screen
    {
        public int ControlType, Width, Height, Port, Light;
        public string IP;
        public SortedDictionary<int, Program> Programs = new SortedDictionary<int, Program>();
    }

    static readonly Dictionary<int, Screen> screens = new Dictionary<int, Screen>();
    static bool initialized;

    static int FreeKey<T>(IDictionary<int, T> d) { int k = 0; while (d.ContainsKey(k)) k++; return k; }

    static int Find(int screenNo, int programNo, out Program program)
    {
        program = null;
        if (!screens.TryGetValue(screenNo, out var screen)) return NoScreen;
        return screen.Programs.TryGetValue(programNo, out program) ? OK : NoProgram;
    }

    public static int AddScreen(int controlType, int screenNo, int sendMode, int width, int height,
        int screenType, int pixelMode, int dataPolarity, int oePolarity, int rowOrder, int freqPar,
        int comPort, string comPassword, int comBaud, string networkIP, int networkPort,
        int serverMode, int reserved, string typeCode, string typeId, string tranServerIP,
        int tranServerPort, string serverPassword, string wifiMAC, string wifiIP, int wifiPort,
        string wifiMACCom, int wifiPortCom, string ssid, string statusFile)
    {
        if (Array.IndexOf(controllerCodes, controlType) < 0 || screenNo < 1 || screenNo > 255
            || width <= 0 || height <= 0 || sendMode != NetworkMode || string.IsNullOrEmpty(networkIP)
            || networkPort <= 0 || networkPort > 65535)
            return BadParameter;
        if (screens.ContainsKey(screenNo)) return ScreenExists;
        screens[screenNo] = new Screen { ControlType = controlType, Width = width, Height = height, IP = networkIP, Port = networkPort };
        return OK;
    }

    public static int DeleteScreen(int screenNo)
    {
        if (screenNo < 1 || screenNo > 255) return BadParameter;
        screens.Remove(screenNo);
        return OK;
    }

    public static int SetScreenAdjustLight(int screenNo, int adjustType, int light,
        int hour1, int minute1, int light1, int hour2, int minute2, int light2,
        int hour3, int minute3, int light3, int hour4, int minute4, int light4)
    {
        if (!screens.TryGetValue(screenNo, out var screen)) return NoScreen;
        if (adjustType != 0 || light < 1 || light > 16) return BadParameter;
        screen.Light = light;
        return OK;
    }

    public static int AddScreenProgram(int screenNo, int programType, int playLength, int playCount,
        int date1, int date2, int date3, int date4, int date5,
        int monday, int tuesday, int wednesday, int thursday, int friday, int saturday, int sunday,
        int startHour, int startMinute, int endHour, int endMinute)
    {
        if (!screens.TryGetValue(screenNo, out var screen)) return NoScreen;
        screen.Programs.Add(FreeKey(screen.Programs), new Program());
        return OK;
    }

    public static int DeleteScreenProgram(int screenNo, int programNo)
    {
        int e = Find(screenNo, programNo, out _);
        if (e == OK) screens[screenNo].Programs.Remove(programNo);
        return e;
    }

    public static int AddScreenProgramBmpTextArea(int screenNo, int programNo, int x, int y, int width, int height)
    {
        int e = Find(screenNo, programNo, out var program);
        if (e != OK) return e;
        var screen = screens[screenNo];
        if (x < 0 || y < 0 || width <= 0 || height <= 0 || x + width > screen.Width || y + height > screen.Height)
            return BadParameter;
        program.Areas.Add(FreeKey(program.Areas), new Area { X = x, Y = y, Width = width, Height = height });
        return OK;
    }

    public static int DeleteScreenProgramArea(int screenNo, int programNo, int areaNo)
    {
        int e = Find(screenNo, programNo, out var program);
        if (e != OK) return e;
        return program.Areas.Remove(areaNo) ? OK : NoArea;
    }

    public static int AddScreenProgramAreaBmpTextText(int screenNo, int programNo, int areaNo, string text,
        int singleLine, int newLine, int alignment, string fontName, int fontSize, int bold, int italic,
        int underline, int fontColor, int stunt, int runSpeed, int showTime, int reserved1, int reserved2)
    {
        int e = Find(screenNo, programNo, out var program);
        if (e != OK) return e;
        if (!program.Areas.TryGetValue(areaNo, out var area)) return NoArea;
        if (text == null || string.IsNullOrEmpty(fontName) || fontSize <= 0) return BadParameter;
        area.Text = text; area.FontName = fontName; area.FontSize = fontSize; area.Bold = bold; area.Stunt = stunt;
        return OK;
    }

    public static int SendScreenInfo(int screenNo, int command, int reserved)
    {
        if (!initialized) return NotInitialized;
        if (!screens.TryGetValue(screenNo, out var screen)) return NoScreen;
        var head = "screen=" + screenNo + "\ncontroller=" + screen.ControlType + "\nwidth=" + screen.Width
            + "\nheight=" + screen.Height + "\nlight=" + screen.Light + "\n";
        var frames = new List<string>();
        if (command == SendPrograms)
        {
            foreach (var p in screen.Programs)
                foreach (var a in p.Value.Areas.Where(a => a.Value.Text != null))
                    frames.Add("command=text\n" + head + "program=" + p.Key + "\narea=" + a.Key
                        + "\nx=" + a.Value.X + "\ny=" + a.Value.Y + "\nareaWidth=" + a.Value.Width
                        + "\nareaHeight=" + a.Value.Height + "\nfont=" + a.Value.FontName
                        + "\nfontSize=" + a.Value.FontSize + "\nbold=" + a.Value.Bold + "\nmode=" + a.Value.Stunt
                        + "\ntext=" + a.Value.Text.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n") + "\n");
            if (frames.Count == 0) frames.Add("command=text\n" + head);
        }
        else if (command == SendLight) frames.Add("command=light\n" + head);
        else if (command == Reboot) frames.Add("command=reboot\n" + head);
        else return BadParameter;

        var client = new TcpClient();
        try
        {
            if (!client.ConnectAsync(screen.IP, screen.Port).Wait(3000)) return NetworkError;
        }
        catch { client.Close(); return NetworkError; }
        using (client)
        {
            var stream = client.GetStream();
            stream.ReadTimeout = 3000;
            var reader = new StreamReader(stream, new UTF8Encoding(false));
            foreach (var frame in frames)
            {
                try
                {
                    var bytes = new UTF8Encoding(false).GetBytes(frame + ".\n");
                    stream.Write(bytes, 0, bytes.Length);
                }
                catch { return NetworkError; }
                try { if (reader.ReadLine() != "OK") return NoAnswer; }
                catch { return NoAnswer; }
            }
        }
        return OK;
    }

    public int InitializeLib(IntPtr handle)
    {
        initialized = true;
        return OK;
    }

    public int UnInitializeLib()
    {
        if (!initialized) return NotInitialized;
        initialized = false;
        screens.Clear();
        return OK;
    }

    public int AddScreenLib(string controlType, int screenNo, int width, int height, string networkIP, int networkPort)
    {
        int i = Array.IndexOf(controllerNames, controlType);
        if (i < 0) return BadParameter;
        return AddScreen(controllerCodes[i], screenNo, NetworkMode, width, height, 1, 2, 0, 1, 0, 0, 0, "",
            57600, networkIP, networkPort, 0, 0, "", "", "", 0, "", "", "", 0, "", 0, "", "");
    }

    public int SetScreenAdjustLightLib(int screenNo, int light) =>
        SetScreenAdjustLight(screenNo, 0, light, 0, 0, light, 0, 0, light, 0, 0, light, 0, 0, light);

    public int AddScreenProgramLib(int screenNo) =>
        AddScreenProgram(screenNo, 0, 0, 1, 0, 0, 0, 0, 0, 1, 1, 1, 1, 1, 1, 1, 0, 0, 23, 59);

    public int DeleteScreenProgramAreaLib(int screenNo, int programNo, int areaNo) =>
        DeleteScreenProgramArea(screenNo, programNo, areaNo);

    public int AddScreenProgramBmpTextAreaLib(int screenNo, int programNo, int width, int height) =>
        AddScreenProgramBmpTextArea(screenNo, programNo, 0, 0, width, height);

    public int AddScreenProgramAreaBmpTextTextLib(int screenNo, int programNo, int areaNo, string text,
        string fontName, int fontSize, bool bold, int moveMode) =>
        AddScreenProgramAreaBmpTextText(screenNo, programNo, areaNo, text, 1, 1, 0, fontName, fontSize,
            bold ? 1 : 0, 0, 0, 255, moveMode, 60, 2, 0, 0);

    public int SendAllProgramLib(int screenNo) => SendScreenInfo(screenNo, SendPrograms, 0);
}
