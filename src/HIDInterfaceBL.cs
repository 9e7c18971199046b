/*
 * Turns named text commands into 8-byte HID output reports and decodes incoming reports into score
 * strings or A–H answer letters kept in hid.data. The constructor starts a background worker that
 * tries to open the device every 3.3 s while hid.data.isHidConnected is false. Connect, remove and
 * data events from HidBL are re-raised through this class's public delegates. Incoming data is
 * also parsed according to the mode that send last stored in hid.data.answerType. The query
 * methods send read commands, wait a fixed time and return hid.data.dataS as those events filled
 * it, so the results depend on replies arriving within the wait.
 */
using System;
using System.Threading;
using System.ComponentModel;    // See backgroundworker

namespace ELREVEL
{
    /// <summary>
    /// Owns one HidBL and one BackgroundWorker. Dispose detaches the handlers and cancels the
    /// worker; the worker then closes the device on its next cycle.
    /// </summary>
    public class HIDInterfaceBL : IDisposable
    {

        //接收事件
        public delegate void DelegateDataReceived(object sender, ReportYY e);

        //USB插入事件
        public delegate void DelegateUsbInserted(object sender, System.EventArgs e);

        // USB取出事件
        public delegate void DelegateUsbRemoved(object sender, System.EventArgs e);

        /// <summary>
        /// Raised only for status reports, where the first eight bytes are all equal. Replies to
        /// read commands are not forwarded here; they are only stored in hid.data.
        /// </summary>
        public DelegateDataReceived eventDataReceived;

        /// <summary>
        /// Raised from HidBL's DeviceConnected and DeviceRemoved handlers, with this object as
        /// sender and HidBL's EventArgs passed on unchanged.
        /// </summary>
        public DelegateUsbInserted eventUsbInserted;
        public DelegateUsbRemoved eventUsbRemoved;

        private void dataReceived(object o, ReportYY e)
        {
            // The first byte selects the report kind. Payload bytes start at index 1.
            byte ymcmd = e.reportBuff[0];
            bool is_status = true;    //DC DC DC DC DC
                                      //只要出现不等，即不是状态上报，而是操作返回

            for (int i = 1; i < 8; i++)
            {
                // Any byte in 1..7 that differs from byte 0 marks the report as a command reply
                // rather than a status report.
                if (ymcmd != e.reportBuff[i]) is_status = false;
            }

            if (is_status)
            {
                if (eventDataReceived != null)
                {
                    eventDataReceived(this, e);
                }
            }
            // This check is independent of the status check above. An all-equal report whose first
            // byte is 0x01..0x04 is forwarded and also parsed here.
            if (ymcmd <= 0x04)
            {
                // Scoring layout: each score takes two bytes, integer then hundredths. Reply 0x01
                // fills scores 0..24 and reply 0x02 fills scores 25..41, so 42 scores in total.
                if (hid.data.answerType == "打分")
                {
                    switch (ymcmd)
                    {
                        case 0x01:
                            // Payload bytes 1..62 go to data[0..61]. Only the first 50 of them are
                            // read back as 25 pairs.
                            for (int k = 1; k <= 62; k++) hid.data.data[k - 1] = e.reportBuff[k];
                            for (int k = 0; k < 25; k++)
                            {
                                // A pair that sums to zero shows as an empty string. For example,
                                // bytes 7 and 5 give "7.05", and 0 and 0 give "".
                                if (hid.data.data[k * 2] + hid.data.data[k * 2 + 1] == 0)
                                {
                                    hid.data.dataS[k] = "";
                                }
                                else
                                {
                                    hid.data.dataS[k] = intWithTail(hid.data.data[k * 2],hid.data.data[k * 2 + 1]);
                                }
                            }
                            break;
                        case 0x02:
                            // The second reply is stored from offset 62, so pair k is read at
                            // data[62+2k] and data[63+2k] and written to dataS[25+k].
                            for (int k = 1; k <= 62; k++) hid.data.data[k - 1 + 62] = e.reportBuff[k];
                            for (int k = 0; k < 17; k++)
                            {
                                if (hid.data.data[k * 2 + 62] + hid.data.data[k * 2 + 1 + 62] == 0)
                                {
                                    hid.data.dataS[k + 25] = "";
                                }
                                else
                                {
                                    hid.data.dataS[k + 25] = intWithTail(hid.data.data[k * 2 + 62], hid.data.data[k * 2 + 1 + 62]);
                                }
                            }
                            break;
                    }
                }

                // Answer layout: one byte per entry, turned into letters by format2StringAnswer.
                // Replies 0x01..0x03 carry 62 entries each at offsets 0, 62 and 124. Reply 0x04
                // carries 14 entries at offset 186, so entries 0..199 are filled in total.
                if (hid.data.answerType == "投票表决")
                {
                    switch (ymcmd)
                    {
                        case 0x01:
                            for (int k = 1; k <= 62; k++)
                            {
                                hid.data.data[k - 1] = e.reportBuff[k];
                                hid.data.dataS[k - 1] = format2StringAnswer(e.reportBuff[k]);
                            }
                            break;
                        case 0x02:
                            for (int k = 1; k <= 62; k++)
                            {
                                hid.data.data[k - 1 + 62] = e.reportBuff[k];
                                hid.data.dataS[k - 1 + 62] = format2StringAnswer(e.reportBuff[k]);
                            }
                            break;
                        case 0x03:
                            for (int k = 1; k <= 62; k++)
                            {
                                hid.data.data[k - 1 + 124] = e.reportBuff[k];
                                hid.data.dataS[k - 1 + 124] = format2StringAnswer(e.reportBuff[k]);
                            }
                            break;
                        case 0x04:
                            for (int k = 1; k <= 14; k++)
                            {
                                hid.data.data[k - 1 + 186] = e.reportBuff[k];
                                hid.data.dataS[k - 1 + 186] = format2StringAnswer(e.reportBuff[k]);
                            }
                            break;
                    }
                }
            }

            // 针对本接口数据的解析，进行分发和查询
        }


        /// <summary>
        /// If the trimmed input matches no command name, code keeps the raw input. A spaced hex
        /// string can therefore be passed through directly, as long as md.isDigitalBegins accepts
        /// it.
        /// </summary>
        public void send(string data)
        {
            string code = data.Trim();   // find the cmd part from the input parameter
            string ps = "";
            // The value returned into v selects the command. ps receives the remainder and is used
            // only by the commands that take parameters.
            string v = ss.gwe1st(code, ref  ps);
            switch (v)
            {
                case "打分复位":
                    code = "44 46 ff 00 01";
                    break;
                case "全部打分":
                    // Commands that start a mode record it in hid.data, because dataReceived
                    // decodes later replies by answerType.
                    hid.data.answerType = "打分";
                    code = "44 46 ff";
                    break;
                case "打分结果查询1":
                    code = "41 43 01";
                    break;
                case "打分结果查询2":
                    code = "41 43 02";
                    break;
                case "组对码":
                    {
                        string zono = "";
                        // The pairing command takes two values from ps: the first is formatted by
                        // FormatIntTo3Chars and the second by FormatIntTo2Chars.
                        string s = ss.gwe1st(ps, ref zono);
                        code = "44 4d " + md.FormatIntTo3Chars(md.atoi(s)) + " " + md.FormatIntTo2Chars(md.atoi(zono));
                    }
                    break;
                case "共答题多选":
                    hid.data.answerType = "投票表决";
                    hid.data.isAnswerMulti = true;
                    code = "42 4a 48 02";
                    break;
                case "共答题单选":
                    hid.data.answerType = "投票表决";
                    hid.data.isAnswerMulti = false;
                    code = "42 4a 54 02";
                    break;
                case "字母单":
                    hid.data.answerType = "投票表决";
                    hid.data.isAnswerMulti = false;
                    code = "42 4a 54";
                    break;
                case "字母多":
                    hid.data.answerType = "投票表决";
                    hid.data.isAnswerMulti = true;
                    code = "42 4a 48";
                    break;
                case "读BUFF1":
                    code = "41 41 01";
                    // Only the first buffer read resets hid.data, so a full 1–4 read sequence
                    // starts from a cleared state. Reading 2–4 alone keeps earlier entries.
                    hid.data.reset();
                    break;
                case "读BUFF2":
                    code = "41 41 02";
                    break;
                case "读BUFF3":
                    code = "41 41 03";
                    break;
                case "读BUFF4":
                    code = "41 41 04";
                    break;
                case "全部解锁":                 
                    code = "5a 48";
                    break;
                case "抢答开启":
                    code = "51 44";
                    break;
                case "设备设定":
                    {
                        // ps must give three items: an on/off choice (02 when it equals "关",
                        // otherwise 01), a number sent as one hex byte, and a light mode (02 or 03
                        // for the two named modes, otherwise 01).
                        var list = ss.newListFromWE(ps, 3);
                        code = "53 54 ";
                        string s = "";
                        s = " 01 ";
                        if (list[0] == "关") s = " 02 ";
                        code += s;

                        code += " 00 ";

                        code += " " + md.FormatInt2HexByte(md.atoi(list[1])) + " ";

                        s = " 01 ";
                        if (list[2] == "常亮") s = " 02 ";
                        if (list[2] == "常灭") s = " 03 ";
                        code += s;
                    }
                    break;
                case "设备关机":
                    {
                        // Builds the same bytes as the settings command above except the fourth
                        // byte, which is 03 here instead of 00.
                        var list = ss.newListFromWE(ps, 3);
                        code = "53 54 ";
                        string s = "";
                        s = " 01 ";
                        if (list[0] == "关") s = " 02 ";
                        code += s;

                        code += " 03 ";

                        code += " " + md.FormatInt2HexByte(md.atoi(list[1])) + " ";

                        s = " 01 ";
                        if (list[2] == "常亮") s = " 02 ";
                        if (list[2] == "常灭") s = " 03 ";
                        code += s;
                    }
                    break;
            }
            if (md.isDigitalBegins(code))
            {
                // Example: "44 46 ff" becomes "4446ff" and then "4446ff0000000000", which is 16
                // hex digits for the 8-byte report. PadRight never shortens, and write reads only
                // the first 16 characters.
                code = code.Replace(" ", "").ToLower();
                code = code.PadRight(16, '0');
                write(code);
            }
        }


        /// <summary>
        /// Shared with the event handlers and the worker thread. hid.data holds the connection
        /// flag, the mode, and the raw and formatted results.
        /// </summary>
        private HidBL hid = new HidBL(); 

        // 设定USB每访问时间
        private int CHECK_AUTO_CONNECT = 3300;

        /// <summary>
        /// Set true by AutoConnect and tested on every pass of the worker loop. Cancellation goes
        /// through CancelAsync instead.
        /// </summary>
        private bool ContinueConnectFlag = false;
        private BackgroundWorker ReadWriteThread = new BackgroundWorker();



        /// <summary>
        /// The worker loop starts before the three HidBL handlers are attached.
        /// </summary>
        public HIDInterfaceBL()
        {
            // 自动检查USB接入
            AutoConnect();

            // 订阅HidBL事件
            hid.DeviceConnected += new HidBL.DelegateStatusConnected(deviceConnected);
            hid.DeviceRemoved += new HidBL.DelegateStatusRemoved(deviceRemove);
            hid.DataReceived += new HidBL.DelegateDataReceived(dataReceived);
        }



        /// <summary>
        /// Joins the integer part and the two-digit hundredths: 7 and 5 give "7.05", 7 and 50 give
        /// "7.50".
        /// </summary>
        private string intWithTail(int n, int t)
        {
            return n + "." + t.ToString("D2");
        }


        private void deviceConnected(object o, System.EventArgs e)
        {
            // fire event to mainform 
            if (eventUsbInserted != null)
            {
                eventUsbInserted(this, e);
            }
        }

        /// <summary>
        /// isHidConnected is cleared only inside the subscriber check. The auto-connect loop tries
        /// to reopen the device only while that flag is false.
        /// </summary>
        private void deviceRemove(object o, System.EventArgs e)
        {
            // fire event
            if (eventUsbRemoved != null)
            {
                hid.data.isHidConnected = false;
                eventUsbRemoved(this, e);
            }
        }



        public  bool isOnline()
        {
            return hid.data.isHidConnected;
        }


        /// <summary>
        /// Packs group numbers 1..32 into a 32-bit mask, with group n setting bit (n-1)%8 of
        /// byZu[3-(n-1)/8]. For example, groups 1, 9 and 32 give byZu = {0x80, 0x00, 0x01, 0x01},
        /// returned as four hex bytes with byZu[0] first. Numbers outside 1..32 are ignored, and
        /// repeated numbers change nothing because of the OR.
        /// </summary>
        private string FormatAllRedZus(string tmp_all)
        {
            int tmpz;
            byte[] byZu = new byte[4];
            // Items are fetched 1-based, so item z+1 is read for z from 0 to the count minus 1.
            for (int z = 0; z < ss.gweLength(tmp_all); z++)
            {
                tmpz = md.atoi(ss.gwe(tmp_all, z + 1));
                switch (tmpz)
                {
                    case 1:
                        {
                            byZu[3] = (byte)(byZu[3] | 0x01);
                        }
                        break;
                    case 2:
                        {
                            byZu[3] = (byte)(byZu[3] | 0x02);
                        }
                        break;
                    case 3:
                        {
                            byZu[3] = (byte)(byZu[3] | 0x04);
                        }
                        break;
                    case 4:
                        {
                            byZu[3] = (byte)(byZu[3] | 0x08);
                        }
                        break;
                    case 5:
                        {
                            byZu[3] = (byte)(byZu[3] | 0x10);
                        }
                        break;
                    case 6:
                        {
                            byZu[3] = (byte)(byZu[3] | 0x20);
                        }
                        break;
                    case 7:
                        {
                            byZu[3] = (byte)(byZu[3] | 0x40);
                        }
                        break;
                    case 8:
                        {
                            byZu[3] = (byte)(byZu[3] | 0x80);
                        }
                        break;
                    case 9:
                        {
                            byZu[2] = (byte)(byZu[2] | 0x01);
                        }
                        break;
                    case 10:
                        {
                            byZu[2] = (byte)(byZu[2] | 0x02);
                        }
                        break;
                    case 11:
                        {
                            byZu[2] = (byte)(byZu[2] | 0x04);
                        }
                        break;
                    case 12:
                        {
                            byZu[2] = (byte)(byZu[2] | 0x08);
                        }
                        break;
                    case 13:
                        {
                            byZu[2] = (byte)(byZu[2] | 0x10);
                        }
                        break;
                    case 14:
                        {
                            byZu[2] = (byte)(byZu[2] | 0x20);
                        }
                        break;
                    case 15:
                        {
                            byZu[2] = (byte)(byZu[2] | 0x40);
                        }
                        break;
                    case 16:
                        {
                            byZu[2] = (byte)(byZu[2] | 0x80);
                        }
                        break;
                    case 17:
                        {
                            byZu[1] = (byte)(byZu[1] | 0x01);
                        }
                        break;
                    case 18:
                        {
                            byZu[1] = (byte)(byZu[1] | 0x02);
                        }
                        break;
                    case 19:
                        {
                            byZu[1] = (byte)(byZu[1] | 0x04);
                        }
                        break;
                    case 20:
                        {
                            byZu[1] = (byte)(byZu[1] | 0x08);
                        }
                        break;
                    case 21:
                        {
                            byZu[1] = (byte)(byZu[1] | 0x10);
                        }
                        break;
                    case 22:
                        {
                            byZu[1] = (byte)(byZu[1] | 0x20);
                        }
                        break;
                    case 23:
                        {
                            byZu[1] = (byte)(byZu[1] | 0x40);
                        }
                        break;
                    case 24:
                        {
                            byZu[1] = (byte)(byZu[1] | 0x80);
                        }
                        break;
                    case 25:
                        {
                            byZu[0] = (byte)(byZu[0] | 0x01);
                        }
                        break;
                    case 26:
                        {
                            byZu[0] = (byte)(byZu[0] | 0x02);
                        }
                        break;
                    case 27:
                        {
                            byZu[0] = (byte)(byZu[0] | 0x04);
                        }
                        break;
                    case 28:
                        {
                            byZu[0] = (byte)(byZu[0] | 0x08);
                        }
                        break;
                    case 29:
                        {
                            byZu[0] = (byte)(byZu[0] | 0x10);
                        }
                        break;
                    case 30:
                        {
                            byZu[0] = (byte)(byZu[0] | 0x20);
                        }
                        break;
                    case 31:
                        {
                            byZu[0] = (byte)(byZu[0] | 0x40);
                        }
                        break;
                    case 32:
                        {
                            byZu[0] = (byte)(byZu[0] | 0x80);
                        }
                        break;
                }          
            }
            return md.FormatInt2HexByte(byZu[0]) + " "+ md.FormatInt2HexByte(byZu[1]) + " "
                + md.FormatInt2HexByte(byZu[2])+ " "+ md.FormatInt2HexByte(byZu[3]);
        }





        /// <summary>
        /// The four read commands only send requests. Replies arrive through dataReceived on
        /// HidBL's event, so the fixed 500 ms wait decides how much of dataS is filled when it is
        /// returned.
        /// </summary>
        public string [] queryResultsABCD()
        {
            send("读BUFF1");
            send("读BUFF2");
            send("读BUFF3");
            send("读BUFF4");

            Thread.Sleep(500);
           
            return hid.data.dataS;
        }



        /// <summary>
        /// Unlike the answer query, this does not reset hid.data first. Scores that do not arrive
        /// within 300 ms keep their previous strings.
        /// </summary>
        public string[] queryResultsScores()
        {
            send("打分结果查询1");
            send("打分结果查询2");

            Thread.Sleep(300);
            return hid.data.dataS;
        }
        /// <summary>
        /// Bit 0 maps to A and bit 7 maps to H, joined by commas. For example, 0x05 gives "A,C" and
        /// 0x00 gives "".
        /// </summary>
        private string format2StringAnswer(byte b)
        {
            string result = "";
            if ((b & 0x01) >0)
            {
                result += "A,";
            }
            if ((b & 0x02) > 0)
            {
                result += "B,";
            }
            if ((b & 0x04) > 0)
            {
                result += "C,";
            }
            if ((b & 0x08) > 0)
            {
                result += "D,";
            }
            if ((b & 0x10) > 0)
            {
                result += "E,";
            }
            if ((b & 0x20) > 0)
            {
                result += "F,";
            }
            if ((b & 0x40) > 0)
            {
                result += "G,";
            }
            if ((b & 0x80) > 0)
            {
                result += "H,";
            }
            return result.TrimEnd(',');
        }

        /// <summary>
        /// Needs at least 16 hex digits. A shorter string makes Substring throw, and non-hex
        /// characters make int.Parse throw. send always pads to 16 before calling this.
        /// </summary>
        private void write(string cmd)
        {
            byte[] buffer = new Byte[8];

            for (int i = 0; i < 8; i++)
            {
                // Characters 2i and 2i+1 form byte i. For example, "4446ff..." gives 0x44, 0x46,
                // 0xFF and so on.
                buffer[i] = (byte)int.Parse(cmd.Substring(i * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            write(buffer);
        }

        private void write(byte[] byData)
        {
            byte[] byTemp = new byte[byData.Length];

            // 先复制到一个临时数组，不要动入口数组，填写命令...，最后再写出去输出。
            Array.Copy(byData, byTemp, byData.Length); // 参数(源，目的地，数量
            // The caller's array is copied first so the caller can reuse it. The report is built
            // with 0 as its first argument and the copied 8 bytes.
            hid.Write(new ReportYY(0, byTemp));
       }

        /// <summary>
        /// Builds a digit-display command. Indexes outside 1..32 give an empty string. ops needs
        /// four items: mode, speed, colour and brightness. Unknown values fall back to the defaults
        /// in each switch.
        /// </summary>
        private string duima(int index, string ops)
        {
            // Bits 6–7 hold the mode, bits 4–5 the speed, bit 3 the brightness and bits 0–2 the
            // colour. For example, 常亮, 中快, 蓝色 and 高亮 give 0x40+0x10+0x04+0x08 = 0x5C.
            string cmd = "";
            int seg5_LED_op = 0;
            if (index <= 0 || index > 32)
            {
                cmd = string.Empty;
            }
            else
            {
                

                #region //ops number translation
                var ls = ss.newListFromWE(ops, 4);
                switch (ls[0])
                {
                    case "闪亮":
                        // The value is still 0 here, so the mask leaves mode bits 00.
                        seg5_LED_op &= 0x3f;
                        break;
                    case "常亮":
                        seg5_LED_op += 0x40;
                        break;
                    case "呼吸":
                        seg5_LED_op += 0x80;
                        break;
                    case "七彩":
                        seg5_LED_op += 0xC0;
                        break;
                    default:
                        seg5_LED_op += 0x80;
                        break;
                }

                switch (ls[1])
                {
                    case "快速":
                        seg5_LED_op += 0x00;
                        break;
                    case "中快":
                        seg5_LED_op += 0x10;
                        break;
                    case "中慢":
                        seg5_LED_op += 0x20;
                        break;
                    case "慢速":
                        seg5_LED_op += 0x30;
                        break;
                    default:
                        seg5_LED_op += 0x10;
                        break;
                }
                switch (ls[2])
                {
                    case "蓝色":
                        seg5_LED_op += 0x04;
                        break;
                    case "黄色":
                        seg5_LED_op += 0x03;
                        break;
                    case "紫色":
                        seg5_LED_op += 0x05;
                        break;
                    case "青色":
                        seg5_LED_op += 0x06;
                        break;
                    default:
                        seg5_LED_op += 0x04;
                        break;
                }

                switch (ls[3])
                {
                    case "高亮":
                        seg5_LED_op += 0x08;
                        break;
                    case "低亮":
                        seg5_LED_op += 0x00;
                        break;
                    case "不亮":
                        // Assigning 0 clears every field set by the earlier switches, because this
                        // switch runs last.
                        seg5_LED_op = 0x00;     //能量位直接清零
                        break;
                    default:
                        seg5_LED_op += 0x08;
                        break;
                }
                #endregion

                string ss_op = md.FormatInt2HexByte(seg5_LED_op); // 数码管操作
                // The display number is sent 0-based, so index 1 is sent as 00.
                string ss_num = md.FormatInt2HexByte(index - 1); // 数码管操作
                cmd = @"05 4C " + ss_num + " " + ss_op;
            }
            return cmd;
        }


        /// <summary>
        /// RunWorkerAsync throws if the worker is already busy, so this runs once per instance,
        /// from the constructor.
        /// </summary>
        private void AutoConnect()
        {
            ContinueConnectFlag = true;
            ReadWriteThread.DoWork += new DoWorkEventHandler(ReadWriteThread_DoWork);
            ReadWriteThread.WorkerSupportsCancellation = true;
            ReadWriteThread.RunWorkerAsync();
        }

        /// <summary>
        /// Checks for cancellation once per cycle, so after CancelAsync the loop can run for up to
        /// about 3.4 s more, and then closes the device. Exceptions are swallowed so a failed open
        /// never ends the loop.
        /// </summary>
        private void ReadWriteThread_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // One cycle lasts 3.3 s when the device is connected and 3.4 s when a connect was
            // attempted.
            while (ContinueConnectFlag == true)
            {
                if (ReadWriteThread.CancellationPending == true)      // 补充这两句障碍，连续问题解决，直接调用报错，后台是不是不是线程安全了？
                {
                    hid.CloseDevice();      // Dispose may have closed it just before this loop opened it again
                    e.Cancel = true;
                    return;
                }
                try
                {
                    // The return value of Connect is ignored. The next cycle tests isHidConnected
                    // again.
                    if (hid.data.isHidConnected == false)
                    {
                        Connect();
                        System.Threading.Thread.Sleep(100);
                    }
                    System.Threading.Thread.Sleep(CHECK_AUTO_CONNECT);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Maps HidBL's result to a bool: only SUCCESS gives true.
        /// </summary>
        private bool Connect()
        {
            HidBL.HID_RETURN retval = hid.OpenDevice();

            if (retval == HidBL.HID_RETURN.SUCCESS)
            {
                return true;
            }
            return false;
        }



        /// <summary>
        /// Any exception skips the remaining steps silently. Cancellation is cooperative, so the
        /// worker loop can still be running when this returns, and it calls CloseDevice again on
        /// exit.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // 退出HIDAPI前，释放已加载的设备资源
                hid.CloseDevice();

                // 取消接口订阅
                hid.DeviceConnected -= new HidBL.DelegateStatusConnected(deviceConnected);
                // Removing a new delegate instance works because delegates compare equal by target
                // and method.
                hid.DeviceRemoved -= new HidBL.DelegateStatusRemoved(deviceRemove);
                hid.DataReceived -= new HidBL.DelegateDataReceived(dataReceived);
                // Detaching DoWork does not stop a handler that is already running. CancelAsync
                // below is what ends the loop.
                ReadWriteThread.DoWork -= new DoWorkEventHandler(ReadWriteThread_DoWork);

                // 自动读写线程 线程终止
                ReadWriteThread.CancelAsync();
                ReadWriteThread.Dispose();

            }
            catch
            {
            }
        }


    }
}
