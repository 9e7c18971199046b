using System.Collections.Generic;

namespace ELREVEL
{
    /// <summary>An input or output report: its ID and its payload.</summary>
    public class ReportYY
    {
        public readonly byte reportID;
        public readonly byte[] reportBuff;

        public ReportYY(byte reportID, byte[] reportBuff)
        {
            this.reportID = reportID;
            this.reportBuff = reportBuff;
        }
    }

    /// <summary>
    /// A buzzer-station report as hex text: data holds bytes 1-8 (button states), 9 (red report)
    /// and 10 (reset report), time its two time bytes, e.g. "0A B7".
    /// </summary>
    public class ReportBS
    {
        public string data;
        public string time;
    }

    /// <summary>A remote-control key from the buzzer station.</summary>
    public class ReportRtCtrl
    {
        public byte key;
    }

    /// <summary>A group (1..32) and its time, as handed to the RED and GREEN events.</summary>
    public class ReportRaceZu
    {
        public readonly int zuId;
        public readonly string time;

        public ReportRaceZu(int zuId, string time)
        {
            this.zuId = zuId;
            this.time = time;
        }
    }

    public class ZuOnBoard
    {
        public int zuId;
        public string color;   // "RED" or "GREEN"
        public string time;
    }

    public enum RaceMode
    {
        Auto321,
        SemiAuto321
    }

    /// <summary>
    /// A small ordered text map. Positions count from 1, as ss.gwe does.
    /// </summary>
    public class AA
    {
        private readonly List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();

        /// <summary>The key's position counting from 1, 0 when absent.</summary>
        public int find(string key)
        {
            return pairs.FindIndex(p => p.Key == key) + 1;
        }

        public string get(string key)
        {
            int i = find(key);
            return i > 0 ? pairs[i - 1].Value : "";
        }

        public void set(string key, string val)
        {
            int i = find(key);
            if (i > 0) pairs[i - 1] = new KeyValuePair<string, string>(key, val);
            else pairs.Add(new KeyValuePair<string, string>(key, val));
        }

        /// <summary>All pairs as "key=val", separated by spaces.</summary>
        public override string ToString()
        {
            return string.Join(" ", pairs.ConvertAll(p => p.Key + "=" + p.Value));
        }
    }
}
