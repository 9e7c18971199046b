using System;
using System.Collections.Generic;

namespace ELREVEL
{
    /// <summary>What every receiver's data holds: whether the receiver is open.</summary>
    public class HidData
    {
        public volatile bool isHidConnected;
    }

    /// <summary>The voting and scoring base station's results.</summary>
    public class HidBLData : HidData
    {
        public string answerType = "";     // "打分", "投票表决", or "" before any
        public bool isAnswerMulti;
        public byte[] data = new byte[200];
        public string[] dataS = new string[200];

        public HidBLData()
        {
            reset();
        }

        /// <summary>Clears data and dataS; answerType stays.</summary>
        public void reset()
        {
            Array.Clear(data, 0, data.Length);
            for (int i = 0; i < dataS.Length; i++) dataS[i] = "";
        }
    }

    /// <summary>The buzzer station's round: states, arrivals and the main screen.</summary>
    public class HidRaceData : HidData
    {
        public string CmdFromBS = "";
        public string TimeFromBS = "";
        public RaceMode mode = RaceMode.Auto321;
        public MainScreen mainScreen = new MainScreen();
        public bool isDuring321;
        public List<ZuOnBoard> onBoard = new List<ZuOnBoard>();
        public string[] button = new string[33];   // 1..32: each group's last state
    }

    public class HidSmallMonitorData : HidData
    {
        public AA sDefaultColor = new AA();
    }

    /// <summary>
    /// The LED main screen: a colour name for each screen state, and the colour codes that the
    /// "05 73 &lt;colour&gt; ..." commands use.
    /// </summary>
    public class MainScreen
    {
        private static readonly Dictionary<string, string> COLOR_CODES = new Dictionary<string, string>
        {
            { "红色", "49" }, { "绿色", "4A" }, { "黄色", "4B" }, { "蓝色", "4C" }, { "紫色", "4D" }, { "青色", "4E" }
        };

        public AA sMainScreenDefaultAA = new AA();
        public RaceMode mode = RaceMode.Auto321;
        public string sMain, s3sPrepare, s3sGo, s10Plus, s10Minus, s3Minus;

        public string sCmdStandBy
        {
            get { return "05 73 " + sMain; }
        }

        public MainScreen()
        {
            set("待机", "蓝色");
            set("3秒预备", "红色");
            set("正常时间", "绿色");
            set(">10秒", "绿色");
            set("<10秒", "黄色");
            set("<3秒", "红色");
            updateAllColorsWithCurrentMode();
        }

        /// <summary>Chooses a state's colour; it takes effect with updateAllColorsWithCurrentMode.</summary>
        public void set(string seg, string val)
        {
            sMainScreenDefaultAA.set(seg, val);
        }

        public void updateMode(RaceMode mode)
        {
            this.mode = mode;
        }

        public void updateAllColorsWithCurrentMode()
        {
            sMain = code("待机");
            s3sPrepare = code("3秒预备");
            s3sGo = code("正常时间");
            s10Plus = code(">10秒");
            s10Minus = code("<10秒");
            s3Minus = code("<3秒");
        }

        private string code(string seg)
        {
            string c;
            COLOR_CODES.TryGetValue(sMainScreenDefaultAA.get(seg), out c);
            return c ?? "";
        }
    }
}
