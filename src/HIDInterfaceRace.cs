/*******************************************************/
/*                    抢答器HID层                      */
/*******************************************************/
using System;
using System.Collections.Generic;
using System.ComponentModel;
namespace ELREVEL
{
    /// <summary>
    /// Wraps a HidRace device for the race buzzer. It turns incoming reports into RED or GREEN
    /// records per group, stored in hid.data.onBoard and raised as events. It translates named
    /// commands into byte strings for hid.Write. It also runs a background worker that keeps
    /// reopening the device while hid.data.isHidConnected is false.
    /// </summary>
    public class HIDInterfaceRace: IDisposable
    {
        /// <summary>
        /// The single HidRace instance. Its data object (button states, onBoard list, mode,
        /// isDuring321, mainScreen) is shared by the receive path, the command path and the query
        /// methods.
        /// </summary>
        private HidRace hid = new HidRace();

        public delegate void DelegateDataReceived(object sender, ReportRaceZu e);
        /// <summary>
        /// Invoked by analyze_data each time a group is newly recorded as RED, with the 1-based
        /// group number and the scaled time as text.
        /// </summary>
        public DelegateDataReceived eventDataReceivedRED;
        /// <summary>
        /// Invoked by analyze_data each time a group is newly recorded as GREEN, with the same
        /// arguments as the RED delegate.
        /// </summary>
        public DelegateDataReceived eventDataReceivedGREEN;

        public delegate void DelegateUsbInserted(object sender, System.EventArgs e);
        public DelegateUsbInserted eventUsbInserted;
        public delegate void DelegateUsbRemoved(object sender, System.EventArgs e);
        public DelegateUsbRemoved eventUsbRemoved;

        public delegate void DelegateRtCtrl(object sender, ReportRtCtrl e);
        public DelegateRtCtrl eventRemoteCtrlReceived;
        /// <summary>
        /// Milliseconds the polling worker sleeps between passes. With the extra 100 ms after each
        /// open attempt, a device that is not connected is retried about every 3.4 seconds.
        /// </summary>
        private int CHECK_AUTO_CONNECT = 3300;
        ///<summary>用于确认通讯连续到设备时，关闭线程用的标志.</summary>
        private bool ContinueConnectFlag = false;
              
        //----------------------------监听线程,用于检测设备连接断开--------------
        private int iPREPARE_TIME_MAX = -1;
        /// <summary>
        /// One precomputed replacement time per arrival position. When the countdown adjustment
        /// applies, the nth group to arrive (0-based onBoard count, capped at 31) takes slot n, and
        /// the slots are drawn from rising, non-overlapping windows.
        /// </summary>
        private int[] iListTimeStamp =  new int[32];
        private BackgroundWorker ReadWriteThread = new BackgroundWorker();
        /// <summary>
        /// Starts the reconnect worker, attaches handlers to the four HidRace events, then calls
        /// hid.resetZuAll. The countdown time adjustment stays off because iPREPARE_TIME_MAX keeps
        /// -1.
        /// </summary>
        public HIDInterfaceRace()
        {
            AutoConnect();
            hid.DeviceConnected+=new HidRace.DelegateStatusConnected(deviceConnected);
            hid.DeviceRemoved+=new HidRace.DelegateStatusRemoved(deviceRemove);
            hid.EventRemoteCtrl+=new HidRace.DelegateRemoteControl(deviceCtrl);
            hid.DataReceived+=new HidRace.DelegateDataReceived(dataReceived);
            hid.resetZuAll();
        }

        /// <summary>
        /// Same setup as the parameterless constructor. In addition, when init begins with the
        /// marker text, the rest of init becomes iPREPARE_TIME_MAX and the 32 timestamp slots are
        /// filled.
        /// </summary>
        public HIDInterfaceRace(string init)
        {
            AutoConnect();
            hid.DeviceConnected += new HidRace.DelegateStatusConnected(deviceConnected);
            hid.DeviceRemoved += new HidRace.DelegateStatusRemoved(deviceRemove);
            hid.EventRemoteCtrl += new HidRace.DelegateRemoteControl(deviceCtrl);
            hid.DataReceived += new HidRace.DelegateDataReceived(dataReceived);
            hid.resetZuAll();
            // IndexOf(...) == 0 requires the marker at the very start of init. Any other text, or
            // nothing after the marker, leaves the adjustment off.
            if (init.IndexOf("qzrtvkpw") == 0)
            {
                string tmpConsistency = init.Replace("qzrtvkpw","").Trim();
                if (tmpConsistency!="")  //指定了同步性,规律为队少前面快,否则慢
                { 
                    iPREPARE_TIME_MAX=md.atoi(tmpConsistency); //300
                    // Slot windows start 999 below the limit and advance by 31, each slot drawn
                    // between iCur and iCur+30. With 300, slot 0 uses -699..-669, slot 1 uses
                    // -668..-638 and slot 31 uses 262..292.
                    int iCur = iPREPARE_TIME_MAX-999;//300 - 999
                    for (int i = 0; i < 32; i++)
                    {
                        iListTimeStamp[i] = md.GetRandomInt(iCur,iCur+30);
                        iCur+=31;
                    }
                } 
            }
        }

        /// <summary>
        /// Forwards HidRace's connect event with this wrapper as the sender.
        /// </summary>
        private void deviceConnected(object o, System.EventArgs e)
        {
            if(eventUsbInserted!=null)
                eventUsbInserted(this, e);
        }

        /// <summary>
        /// When a listener is attached, the connected flag is cleared before notifying it. The
        /// worker's next pass then tries to open the device again, and isOnline returns false
        /// meanwhile.
        /// </summary>
        private void deviceRemove(object  o, System.EventArgs e)
        {
            if (eventUsbRemoved != null) 
            {
                hid.data.isHidConnected = false;
                eventUsbRemoved (this, e);
            }
        }

        /// <summary>
        /// Forwards remote-control reports unchanged, with this wrapper as the sender.
        /// </summary>
        private void deviceCtrl(object o, ReportRtCtrl e)
        {
            if (eventRemoteCtrlReceived != null)
                eventRemoteCtrlReceived(this, e);
        }

        /// <summary>
        /// Stores the raw hex text and time on hid.data, then rebuilds the first eight bytes as 32
        /// two-bit button states. These go to analyze_data together with ss.gwe(data, 9) and
        /// ss.gwe(data, 10) as the group byte and reset byte.
        /// </summary>
        private void dataReceived(object o, ReportBS e)
        {
            string data = e.data;
            string time = e.time;

            hid.data.CmdFromBS = data;
            hid.data.TimeFromBS = time;

            // Each space-separated token is parsed as hex and written as eight binary digits, so
            // "0B" becomes "00001011". Empty tokens from repeated spaces are dropped.
            List<string> l  = new List<string>(data.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries));
            string st1 = "";
            foreach (string st in l)
            {
                int ival = Convert.ToUInt16(st, 16);
                st1 +=  Convert.ToString(ival, 2).PadLeft(8, '0');
            }

            string st2 = "";
            // With fewer than 64 bits, i.e. fewer than eight tokens, st2 stays empty.
            if (!(st1.Length < 64))
            {
                // The four passes take bit pairs from low to high: pass one takes bits 1-0 of
                // bytes 1..8, pass two bits 3-2, and so on. For "0B" in byte 1, entry 1 is "11",
                // entry 9 is "10", and entries 17 and 25 are "00".
                for (int i = 1; i <= 8; i++)
                    st2 += st1.Substring((i - 1) * 8 + 6, 2) + " ";
                for (int i = 1; i <= 8; i++)
                    st2 += st1.Substring((i - 1) * 8 + 4, 2) + " ";
                for (int i = 1; i <= 8; i++)
                    st2 += st1.Substring((i - 1) * 8 + 2, 2) + " ";
                for (int i = 1; i <= 8; i++)
                    st2 += st1.Substring((i - 1) * 8, 2) + " ";
            }
            string Byte9 = ss.gwe(data, 9);
            string Byte10 = ss.gwe(data, 10);
            analyze_data(st2, Byte9,Byte10,time); 
        }

       
        /// <summary>
        /// Applies one report in four steps. In SemiAuto321 mode it may first clear stale reset
        /// states; then it scales the time and applies the countdown adjustment; finally it records
        /// RED/GREEN changes from the group byte, the reset byte and the 32 states.
        /// hid.data.button[n] (1-based) keeps each group's last recorded state, so a repeated state
        /// is not reported twice.
        /// </summary>
        private void analyze_data(string dataBin,string byte9,string byte10,string time)  
        {
            // A value of 128 or more in either byte flags a report, and value minus 128 is the
            // 0-based group. For example, "83" is 131, index 3, recorded as group 4.
            int btZu = Convert.ToUInt16(byte9, 16);    
            int btReset = Convert.ToUInt16(byte10, 16);    
            if (hid.data.mode == RaceMode.SemiAuto321)  ///重置BYTE9时候对码数据不正常
            {  //32位红色主动抢答报告
                // In SemiAuto321 mode a RED press first turns every "10" entry back to "00", both
                // in the incoming states and in hid.data.button. It also sends "05 52" with that
                // group's 0-based index, so those groups are not reported GREEN again below.
                if (!(btZu < 128))
                {
                    List<string> lOriginal = ss.newListFromWE(dataBin, -1);
                    for (int i2 = 0; i2 < lOriginal.Count; i2++)
                    {
                        if (lOriginal[i2] == "10")
                        {
                            lOriginal[i2] = "00";
                            hid.data.button[i2 + 1] = "00";
                            string sNumberOfZu = md.FormatInt2HexByte(i2);
                            send("05 52 " + sNumberOfZu);
                        }
                    }
                    dataBin = ss.newStringFromList(lOriginal, " ");
                    if (!(btReset < 128))  //判断复位报告
                    {
                        byte10 = "00";
                    }
                    // Zeroing btReset skips the reset-byte block below, so in this mode a packet
                    // carrying a press gives no GREEN report from byte 10.
                    btReset = 0;
                }
            }

            // The time field is read as one hex number after removing spaces and scaled by
            // 30000/2743. For example, "0A BB" is 2747, giving 30043 after truncation. The int
            // product stays in range for any 16-bit value.
            int iValue = Convert.ToUInt16(time.Replace(" ", ""), 16);
            iValue = (int)(iValue * 30000 / 2743.0);
            // Applies only when a limit was set and the countdown is showing. A time above
            // limit-1000 is replaced by the slot for the current arrival position, then the limit
            // is subtracted. With limit 300 every scaled time exceeds -700, so the first arrival
            // ends between -999 and -969.
            if ((iPREPARE_TIME_MAX != -1) && (hid.data.isDuring321))
            {
                //在预备响的0.9 0.33 0.43 ... 10.3 时候,就不是0.9秒前了
                if (iValue > iPREPARE_TIME_MAX - 1000)
                { 
                   int fetchIndex = hid.data.onBoard.Count ;
                   // Caps the index at 31 because iListTimeStamp has 32 slots; any arrival after
                   // the 32nd reuses the last slot.
                   fetchIndex = fetchIndex > 31 ? 31 : fetchIndex;
                   iValue = iListTimeStamp[fetchIndex];
                }
                iValue -= (iPREPARE_TIME_MAX);
            }
            string raceResult = iValue.ToString ();
            int currentZUid;
            // Records the flagged group RED unless its state is already "11", so a press repeated
            // across packets is recorded and raised once.
            if (!(btZu < 128))  
            {
                currentZUid =  btZu - 128;
                if (hid.data.button[currentZUid+1] != "11")
                {
                    hid.data.button[currentZUid+1] = "11";  //防止重复上传
                    hid.data.onBoard.Add(new ZuOnBoard(){zuId=currentZUid+1,color="RED",time=raceResult});
                    ReportRaceZu eReport = new ReportRaceZu(currentZUid+1, raceResult);
                    this.eventDataReceivedRED(this, eReport);
                }
            }

            //==================================================================================
            if (!(btReset < 128))  //判断复位报告
            {
                currentZUid = btReset - 128;
                if (hid.data.button[currentZUid+1] != "10")
                {
                    hid.data.button[currentZUid+1] = "10";  //防止重复上传
                    hid.data.onBoard.Add(new ZuOnBoard(){zuId=currentZUid+1,color="GREEN",time=raceResult});
                    ReportRaceZu eReport = new ReportRaceZu(currentZUid+1, raceResult);
                    this.eventDataReceivedGREEN(this, eReport);
                }
            }


            // Compares each of the 32 entries with the stored state, in group order 1 to 32. Only
            // changes to "10" (GREEN) or "11" (RED) are recorded and raised; entries "00" or "01"
            // leave the stored state as it was.
            List<string> threeStates = ss.newListFromWE(dataBin, 32);
            for (int i = 0; i < 32; i++)
            {
                if (threeStates[i] != hid.data.button[i + 1])
                {
                    if (threeStates[i] == "10") // 按键复位
                    {
                        hid.data.button[i + 1] = "10";
                        hid.data.onBoard.Add(new ZuOnBoard(){zuId=i+1,color="GREEN",time=raceResult});
                        ReportRaceZu eReport = new ReportRaceZu(i+1, raceResult);
                        eventDataReceivedGREEN(this, eReport);
                    }
                    if (threeStates[i] == "11") //按键按下
                    {
                        hid.data.button[i + 1] = "11";
                        hid.data.onBoard.Add(new ZuOnBoard(){zuId=i+1,color="RED",time=raceResult});
                        ReportRaceZu eReport = new ReportRaceZu(i+1, raceResult);
                        eventDataReceivedRED(this, eReport);
                            
                    }
                }
            }            
        }

        /// <summary>
        /// When st1 starts with the marker, every occurrence of it is removed and the four strings
        /// go straight to analyze_data as states, group byte, reset byte and time, bypassing
        /// dataReceived. Any other st1 is ignored.
        /// </summary>
        public void sim(string st1, string st2, string st3, string st4)
        {
            if (st1.IndexOf("qzrtvkpw") == 0)
            {
                st1 = st1.Replace ("qzrtvkpw", "");
                analyze_data(st1, st2, st3, st4) ;
            }            
        }

        //-------------------------------for API------------------------------
        public bool isOnline()
        {
            // Returns the flag that the worker polls before each reconnect attempt and that
            // deviceRemove clears.
            return hid.data.isHidConnected;
        }
        /// <summary>
        /// analyze_data reads the mode on the next report, so SemiAuto321 handling starts or stops
        /// from then on. The main screen's mode and colors are refreshed to match.
        /// </summary>
        public void setMode(RaceMode mode)
        {
            hid.data.mode = mode;
            hid.data.mainScreen.updateMode(mode);
            hid.data.mainScreen.updateAllColorsWithCurrentMode();
        }

        //--------------------------------------------------
        public void setScreen(string seg,string val)
        {
            // Writes only when find returns a positive value for seg, so other segment names are
            // ignored without error.
            if (hid.data.mainScreen.sMainScreenDefaultAA.find(seg)>0) 
                hid.data.mainScreen.set(seg, val);
            
        }
        public void setScreenCompletedAndStandby()
        {
            // Refreshes screen colors for the current mode before sending standby;
            // setScreenStandby sends the same command without this refresh.
            hid.data.mainScreen.updateAllColorsWithCurrentMode();
            send(hid.data.mainScreen.sCmdStandBy);
        }

        public void setScreenStandby()
        {
            send(hid.data.mainScreen.sCmdStandBy);
        }

        public string getScreen(string seg)
        {
            return hid.data.mainScreen.sMainScreenDefaultAA.get(seg);
        }

        public string getScreenAll()
        {
            return hid.data.mainScreen.sMainScreenDefaultAA.ToString();
        }

        public string getAllRedZu()
        {
            string allRedZu = "";
            // Lists RED group numbers in arrival order, separated by spaces. For example, onBoard
            // [4 RED, 7 GREEN, 2 RED] gives "4 2", and an empty list gives "".
            List<ZuOnBoard> z = hid.data.onBoard.FindAll(a => a.color == "RED");
            foreach(ZuOnBoard zob in z)
            {
                allRedZu+=zob.zuId.ToString()+" ";
            }
            return allRedZu.Trim();
        }

        public string getAllGreenZu()
        {
            string allGreenZu = "";
            // Same as getAllRedZu but for GREEN entries; the example list gives "7".
            List<ZuOnBoard> z = hid.data.onBoard.FindAll(a => a.color == "GREEN");
            foreach(ZuOnBoard zob in z)
            {
                allGreenZu+=zob.zuId.ToString()+" ";
            }
            return allGreenZu.Trim();
        }

        public string getAllZuIdByOrder()
        {
			string allZuId="";
			// All recorded group numbers in arrival order regardless of color, e.g. "4 7 2".
			// getAllZuTimeByOrder returns the matching times in the same order, so the two strings
			// pair up by position.
			for(int i = 0;i < hid.data.onBoard.Count;i++){
				allZuId+= hid.data.onBoard[i].zuId.ToString()+" ";
			}
            return allZuId.Trim();
        }

        public string getAllZuTimeByOrder()
        {
			string allZuTime="";
			for(int i = 0;i < hid.data.onBoard.Count;i++){
				 allZuTime+= hid.data.onBoard[i].time+" ";
			}
            return allZuTime.Trim();
        }

        private string FormatAllRedZus(string tmp_all)
        {
            int two_digit;
            byte[] pre_byte = new byte[5];
            for (int i = 0; i < ss.gweLength(tmp_all); i++)
            {
                two_digit = md.atoi(ss.gwe(tmp_all, i + 1));
                switch (two_digit)
                {
                    case 1 + 0: pre_byte[4] |= (0x01); break; //第一位
                    case 1 + 1: pre_byte[4] |= (0x02); break;
                    case 1 + 2: pre_byte[4] |= (0x04); break;
                    case 1 + 3: pre_byte[4] |= (0x08); break;
                    case 1 + 4: pre_byte[4] |= (0x10); break;
                    case 1 + 5: pre_byte[4] |= (0x20); break;
                    case 1 + 6: pre_byte[4] |= (0x40); break;
                    case 1 + 7: pre_byte[4] |= (0x80); break;
                    case 1 + 8: pre_byte[3] |= (0x01); break;
                    case 1 + 9: pre_byte[3] |= (0x02); break;
                    case 1 + 10: pre_byte[3] |= (0x04); break;
                    case 1 + 11: pre_byte[3] |= (0x08); break;
                    case 1 + 12: pre_byte[3] |= (0x10); break;
                    case 1 + 13: pre_byte[3] |= (0x20); break;
                    case 1 + 14: pre_byte[3] |= (0x40); break;
                    case 1 + 15: pre_byte[3] |= (0x80); break;
                    case 1 + 16: pre_byte[2] |= (0x01); break;
                    case 1 + 17: pre_byte[2] |= (0x02); break;
                    case 1 + 18: pre_byte[2] |= (0x04); break;
                    case 1 + 19: pre_byte[2] |= (0x08); break;
                    case 1 + 20: pre_byte[2] |= (0x10); break;
                    case 1 + 21: pre_byte[2] |= (0x20); break;
                    case 1 + 22: pre_byte[2] |= (0x40); break;
                    case 1 + 23: pre_byte[2] |= (0x80); break;
                    case 1 + 24: pre_byte[1] |= (0x01); break;
                    case 1 + 25: pre_byte[1] |= (0x02); break;
                    case 1 + 26: pre_byte[1] |= (0x04); break;
                    case 1 + 27: pre_byte[1] |= (0x08); break;
                    case 1 + 28: pre_byte[1] |= (0x10); break;
                    case 1 + 29: pre_byte[1] |= (0x20); break;
                    case 1 + 30: pre_byte[1] |= (0x40); break;
                    case 1 + 31: pre_byte[1] |= (0x80); break;
                    default: break;
                }
            }
            return md.FormatInt2HexByte(pre_byte[1]) + " " + md.FormatInt2HexByte(pre_byte[2]) + " " + md.FormatInt2HexByte(pre_byte[3]) + " " + md.FormatInt2HexByte(pre_byte[4]);
        }
        public void send(string data)
        {
            // Text beginning with "05" is written to the device as is. Otherwise ss.gwe1st splits
            // it into op and vParam and op picks the device bytes; an unknown op or out-of-range
            // parameter gives an empty string, and nothing is written.
            if (string.IsNullOrEmpty(data))
                return;
            if (!(data.IndexOf("05") == 0))
            {
                string vParam = string.Empty;
                string op = ss.gwe1st(data, ref vParam);
                int iVal = 0;
                string sParam = string.Empty;
                switch (op)
                {
                	case "灯光秀关灯":
                		data = "05 53";
                		break;
                	case "雷达模式":
                		data = "05 45 42";
                		break;
                	case "LED:固定3秒红色":
                		// The trimmed parameter is padded to at least two characters, so "7"
                		// becomes "07", and appended as the last field.
                		sParam = vParam.Trim().PadLeft(2, '0');
                		data = @"05 73 49 00 "+sParam;
                		break;
                	case "LED:待机显示组号":
                		iVal = md.atoi(vParam);
                		// Group numbers outside 1..32 send nothing; the three display-group ops
                		// share this check.
                		if (iVal <= 0 || (iVal > 32))
                		{
                			data = string.Empty;
                			break;
                		}
                		data = @"05 73 "+hid.data.mainScreen.sMain+@" 1F "+md.FormatInt2HexByte(iVal);
                		break;
                	case "LED:红色显示组号":
                		iVal = md.atoi(vParam);
                		if (iVal <= 0 || (iVal > 32))
                		{
                			data = string.Empty;
                			break;
                		}
                		data = "05 73 49 1F " + md.FormatInt2HexByte(iVal);
                		break;
                	case "LED:绿色显示组号":
                		iVal = md.atoi(vParam);
                		if (iVal <= 0 || (iVal > 32))
                		{
                			data = string.Empty;
                			break;
                		}
                		data = @"05 73 4A 1F " + md.FormatInt2HexByte(iVal);
                		break;
                	case "LED:抢答计时:3秒预备":
                		sParam = vParam.Trim();
                		// Only "1", "2" or "3" give a command, and the 3-2-1 display begins;
                		// anything else sends nothing.
                		data = string.Empty;
                		if (sParam == "1" || sParam == "2" || sParam == "3")
                		{
                			// isDuring321 turns on the countdown time adjustment in analyze_data
                			// until the normal-time op or a full reset clears it.
                			hid.data.isDuring321 = true;
                			if (sParam == "3")
                			{
                				data = @"05 73 "+hid.data.mainScreen.s3sPrepare+" 63 FF 00 00 00";
                			}
                			if (sParam == "2")
                			{
                				data = @"05 73 "+hid.data.mainScreen.s3sPrepare+@" 5F 2F 00 00 00";
                			}
                			if (sParam == "1")
                			{
                				data = @"05 73 "+hid.data.mainScreen.s3sPrepare+@" 3F F1 00 00 00";
                			}
                		}
                		break;
                	case "LED:抢答计时:正常时间":
                		// Leaving the countdown clears isDuring321, so later reports keep their
                		// plain scaled times.
                		hid.data.isDuring321 = false;
                		sParam = vParam.Trim();
                		iVal = md.atoi(sParam);
                		// Values above 99 are padded to three digits and prefixed with "0",
                		// filling one four-digit field, e.g. 120 gives "0120". Smaller values give
                		// "00" and a two-digit field, e.g. 5 gives "00 05". The three answer-timer
                		// ops below format their value the same way.
                		if (iVal > 99)
                		{
                			sParam = iVal.ToString().PadLeft(3, '0');
                			data = @"05 73 "+hid.data.mainScreen.s3sGo+@" 0" + sParam + @" 00 00 00";
                		}
                		else
                		{
                			sParam = iVal.ToString().PadLeft(2, '0');
                			data = @"05 73 "+hid.data.mainScreen.s3sGo+@" 00 " + sParam + @" 00 00 00";
                		}
                		break;
                	case "LED:待机":
                		data = hid.data.mainScreen.sCmdStandBy;
                		break;
                	case "LED:答题计时:>10秒":
                		sParam = vParam.Trim();
                		iVal = md.atoi(sParam);
                		if (iVal > 99)
                		{
                			sParam = iVal.ToString().PadLeft(3, '0');
                			data = @"05 73 "+hid.data.mainScreen.s10Plus+@" 0" + sParam + @" 00 00 00";
                		}
                		else
                		{
                			sParam = iVal.ToString().PadLeft(2, '0');
                			data = @"05 73 "+hid.data.mainScreen.s10Plus+@" 00 " + sParam + @" 00 00 00";
                		}
                		break;
                	case "LED:答题计时:<10秒":
                		sParam = vParam.Trim();
                		iVal = md.atoi(sParam);
                		if (iVal > 99)
                		{
                			sParam = iVal.ToString().PadLeft(3, '0');
                			data = @"05 73 "+hid.data.mainScreen.s10Minus+@" 0" + sParam + @" 00 00 00";
                		}
                		else
                		{
                			sParam = iVal.ToString().PadLeft(2, '0');
                			data = @"05 73 "+hid.data.mainScreen.s10Minus+@" 00 " + sParam + @" 00 00 00";
                		}
                		break;
                	case "LED:答题计时:<3秒":
                		sParam = vParam.Trim();
                		iVal = md.atoi(sParam);
                		if (iVal > 99)
                		{
                			sParam = iVal.ToString().PadLeft(3, '0');
                			data = @"05 73 "+hid.data.mainScreen.s3Minus+@" 0" + sParam + @" 00 00 00";
                		}
                		else
                		{
                			sParam = iVal.ToString().PadLeft(2, '0');
                			data = @"05 73 "+hid.data.mainScreen.s3Minus+@" 00 " + sParam + @" 00 00 00";
                		}
                		break;
                	case "按钮复位":
                	case "复位组":
                		// Group numbers are 1-based in the command but sent 0-based, so "复位组 5"
                		// sends index 4. It also sets hid.data.button[5] to "00", so that group's
                		// next press is recorded again.
                		iVal = md.atoi(vParam) - 1;
                		if (iVal < 0 || (iVal >= 32))
                		{
                			data = string.Empty;
                		}
                		else
                		{
                			data = @"05 52 " + md.FormatInt2HexByte(iVal);
                			hid.data.button[iVal + 1] = "00";
                		}
                		break;
                	case "复位":
                	case "全复位":
                		// Full reset also clears group state through hid.resetZuAll and ends the
                		// countdown adjustment.
                		data = "05 52 41";
                		hid.resetZuAll();
                		hid.data.isDuring321 = false;
                		break;
                	case "抢答允许":
                		data = "05 45 41";
                		break;
                	case "抢答倒计时设定为多组":
                		data = "05 44 41";
                		break;
                	case "取消倒计时":
                		data = "05 54";
                		break;
                	case "抢答倒计时设定为单组":
                		data = "05 44 42";
                		break;
                	case "设置32组有效":
                		data = "05 4E 1F";
                		break;
                	case "遥控器对码":
                		data = "05 4C FF";
                		break;
                	case "主屏对码":
                		data = "05 4C FF";
                		break;
                	case "组灯光预览":
                		data = previewLamp(vParam);
                		break;
                	case "组对码":
                		string sConfig = "";
                		// The parameter is split again: its first word is the group number and the
                		// rest the four lamp settings passed to duima.
                		iVal = md.atoi(ss.gwe1st(vParam, ref sConfig));
                		data = duima(iVal, sConfig);
                		break;
                	case "必答组":
                		// Uses the same 1..32 check and 0-based index as 复位组, but leaves button
                		// states unchanged.
                		iVal = md.atoi(vParam) - 1;
                		if (iVal < 0 || (iVal >= 32))
                		{
                			data = string.Empty;
                		}
                		else
                		{
                			data = @"05 45 " + md.FormatInt2HexByte(iVal);
                		}
                		break;
                	default:
                		data = string.Empty;
                		break;
                }

                // Returns here so an empty string never reaches hid.Write.
                if (string.IsNullOrEmpty(data))
                    return;
            }
            hid.Write(data);
        }


        //05 53 xx --xx 为一个1个字节的属性序列,新老设备差异在于闪光间隔
        //一代正常      ( 1亮 1亮 1亮  多闪)  ( 1亮 1亮 1亮 1亮 2亮 )
        //闪亮标识      01-- 快( 0.5, 0.5 ) 
        //              02-- 快(~0.5, 0.5 ) 
        //            9b 03-- 快( 1亮 1亮 1亮  多闪) 
        //              05-- 快(~1亮 1亮 1亮  多闪) 
        //              09-- 快( 1亮 2亮 1亮  多闪) 
        //              0e-- 快(~0.5, 0.5 ) 
        //              0f-- 快(~0.5, 0.5 ) 
        //            dd 12-- 中快(~1亮 1亮 1亮 1亮 2亮 )  
        //                     ( 1亮 1亮 1亮 1亮 2亮 ) (空白 1亮 1亮 1亮 2亮 ) 
        //                     (空白 空白 1亮 1亮 2亮 ) (空白 空白 空白 1亮 2亮 ) 
        //                     ( 1亮 空白 1亮 1亮 2亮 ) ( 1亮 空白 空白 1亮 2亮 ) 
        //                     ( 1亮 空白 空白 空白 2亮 ) ( 1亮 1亮 空白 1亮 2亮 ) 
        //              15-- 中快(空白 1亮 1亮 1亮 2亮 ) 
        //              18-- 中快(空白 空白 1亮 1亮 2亮 ) 
        //              1b-- 中快(空白 空白 空白 1亮 2亮 ) 
        //              1e-- 中快( 1亮 空白 1亮 1亮 2亮 ) 
        //              21-- 中快( 1亮 空白 空白 1亮 2亮 ) 
        //              24-- 中快( 1亮 空白 空白 空白 2亮 ) 
        //              27-- 中快( 1亮 1亮 空白 1亮 2亮 ) 
        //            ff 28-- 常亮(白色,可调节颜色)
        //            fb 29-- 常亮(白色,可调节颜色)
        //            00 2A-- 闪亮(白色,可调节颜色)
        //            2A-- 可调节颜色
        //            40-- 闪亮(0.2,0.2)
        //            80-- 呼吸(3s,1s)
        //            c0-- 呼吸(1.5s,0.5s)
        //            3d-- 呼吸(1.5s,0.5s)
        //            3f-- 呼吸(1.5s,0.5s)
        //            41-- 呼吸(1.5s,0.5s)
        //            a7-- 呼吸(1.5s,0.5s)
        //            ae-- 呼吸(1.5s,0.5s)
        //            e5-- 呼吸(1.5s,0.5s)
        //            f5-- 呼吸(1.5s,0.5s)

        //            8d-- 呼吸(1.3s,0.3s)
        //            95-- 呼吸(1.3s,0.3s)
        //            9d-- 呼吸(1.3s,0.3s)


        //第2位代表速度:
        //1-4 快;5-A 中快;B-C  中慢;D F  慢速
        //第3位:1-7低亮,8-f高亮
        //第4位:颜色,黄色为0x3,蓝色为0x4,000只有高亮或者1亮灭,这两个要根据出厂序列重新发来
        //------------------------------------------------------
        private string previewLamp(string ops)
        {
            // Builds a "05 53" preview command from four space-separated settings. The first adds
            // 0x00, 0x40, 0x80 or 0xC0, the second 0x00 to 0x30, the third 3 to 6, and the fourth
            // 0 or 8. Unlisted words take 0x80, 0x10, 0x04 and 0x08, and "常亮 中慢 黄色 高亮" gives
            // 0x40+0x20+0x03+0x08 = 0x6B.
            string data = "";
            int eq = 0;


            List<string> bb = ss.newListFromWE(ops, 4);
                switch (bb[0])
                {
                    //闪亮,常亮,呼吸,七彩

                    case "闪亮":
                        eq = eq + 0;
                        break;
                    case "常亮":
                        eq = eq + 0x40;
                        break;
                    case "呼吸":
                        eq = eq + 0x80;
                        break;
                    case "七彩":
                        eq = eq + 0xc0;
                        break;
                    default:
                        eq = eq + 0x80;
                        break;
                }

                switch (bb[1])
                {
                    //快速,中快,中慢,慢速
                    case "快速":
                        eq = eq + 0x00;
                        break;
                    case "中快":
                        eq = eq + 0x10;
                        break;
                    case "中慢":
                        eq = eq + 0x20;
                        break;
                    case "慢速":
                        eq = eq + 0x30;
                        break;
                    default:
                        eq = eq + 0x10;
                        break;
                }


                switch (bb[2])
                {
                    case "蓝色":
                        eq = eq + 0x4;
                        break;
                    case "黄色":
                        eq = eq + 0x3;
                        break;
                    case "紫色":
                        eq = eq + 0x5;
                        break;
                    case "青色":
                        eq = eq + 0x6;
                        break;
                    default:
                        eq = eq + 0x04;
                        break;
                }

                switch (bb[3])
                {
                    case "高亮":
                        eq = eq + 0x8;
                        break; //高亮,不亮,低亮
                    case "低亮":
                        eq = eq + 0x0;
                        break;
                    case "不亮":
                        // "不亮" discards the three values added before and leaves 0, whatever they
                        // were.
                        eq = 0;
                        break;
                    default:
                        eq = eq + 0x8;
                        break;
                }
            
            string ss_op = md.FormatInt2HexByte(eq);
            data = "05 53 " + ss_op;
            return data;
        }


        //05 4C XX--XX 组别1-32,YY：主轴发灯光
        //05 4C FF 对码
        //05 4C FF 01 00

        //-- 初始化标识,一代设备默认种类数4 ,各条件有效
        //单台    / 无维护时间 / 0-常亮(白色,可调节颜色) / 可调节颜色
        //单台 / 无维护时间 / 1- 呼吸(3s,1s)/ 可调节颜色
        //单台 / 无维护时间 / 2- 闪亮(0.1,0.1)/ 可调节颜色 
        //单台 / 无维护时间 / 3- 关灯(不亮)/ 可调节颜色
        //------------------------------------------------------
        private string duima(int index, string ops)
        {
            // Builds the same setting byte as previewLamp and sends it after "05 4C" and the
            // 0-based group index. Group numbers outside 1..32 return an empty string, which send
            // treats as nothing to write.
            string data = "";
            int eq = 0;
            if (index <= 0 || index > 32)
                data = string.Empty;
            else
            {
                List<string> bb = ss.newListFromWE(ops, 4);
                switch (bb[0])
                {
                    //闪亮,常亮,呼吸,七彩

                    case "闪亮":
                        eq = eq + 0;
                        break;
                    case "常亮":
                        eq = eq + 0x40;
                        break;
                    case "呼吸":
                        eq = eq + 0x80;
                        break;
                    case "七彩":
                        eq = eq + 0xc0;
                        break;
                    default:
                        eq = eq + 0x80;
                        break;
                }

                switch (bb[1])
                {
                    //快速,中快,中慢,慢速
                    case "快速":
                        eq = eq + 0x00;
                        break;
                    case "中快":
                        eq = eq + 0x10;
                        break;
                    case "中慢":
                        eq = eq + 0x20;
                        break;
                    case "慢速":
                        eq = eq + 0x30;
                        break;
                    default:
                        eq = eq + 0x10;
                        break;
                }


                switch (bb[2])
                {
                    case "蓝色":
                        eq = eq + 0x4;
                        break;
                    case "黄色":
                        eq = eq + 0x3;
                        break;
                    case "紫色":
                        eq = eq + 0x5;
                        break;
                    case "青色":
                        eq = eq + 0x6;
                        break;
                    default:
                        eq = eq + 0x04;
                        break;
                }

                switch (bb[3])
                {
                    case "高亮":
                        eq = eq + 0x8;
                        break; //高亮,不亮,低亮
                    case "低亮":
                        eq = eq + 0x0;
                        break;
                    case "不亮":
                        eq = 0;
                        break;
                    default:
                        eq = eq + 0x8;
                        break;
                }

                string ss_num = md.FormatInt2HexByte(index - 1);
                string ss_op = md.FormatInt2HexByte(eq);
                data = "05 4C " + ss_num + " " + ss_op;

            }
            return data;
        }
        //--------支持监听的线程-------------
        private void AutoConnect()
        {
            // Sets the loop flag, hooks the work handler and starts the worker. Each constructor
            // calls it exactly once, since RunWorkerAsync throws while the worker is busy.
            ContinueConnectFlag = true;
            ReadWriteThread.DoWork += new DoWorkEventHandler(ReadWriteThread_DoWork);
            ReadWriteThread.WorkerSupportsCancellation = true;  //确认支持异步取消
            ReadWriteThread.RunWorkerAsync();
        }
        //---------------Read and write thread--------------------
        private void ReadWriteThread_DoWork(object sender, DoWorkEventArgs e)
        {
            // Each pass checks for cancellation, calls Connect when not connected, then sleeps.
            // Exceptions are swallowed so a failed pass does not end the polling.
            while (ContinueConnectFlag == true)
            {
                if (ReadWriteThread.CancellationPending == true) // 用户中断了线程
                {
                    hid.CloseDevice();      // Dispose may have closed it just before this loop opened it again
                    e.Cancel = true;
                    return;
                }
                try
                {
                    if (hid.data.isHidConnected == false) //USB没有接时尝试连接
                    {
                        Connect();
                        System.Threading.Thread.Sleep(100);
                    }


                    // Cancellation is seen only at the top of the loop, so after Dispose the
                    // worker may sleep about 3.4 seconds before it closes the device and exits.
                    System.Threading.Thread.Sleep(CHECK_AUTO_CONNECT);
                }
                catch
                {
                }
            }
        }
        private bool Connect()  //导致列表初始化的动作
        {
            // The worker ignores this result and rereads hid.data.isHidConnected on its next pass.
            HidRace.HID_RETURN hidReturn = hid.OpenDevice();
            if (hidReturn == HidRace.HID_RETURN.SUCCESS)
            {
                return true;
            }
            return false;
        }
        ///<summary>关闭和设备链接.</summary>
        public void Dispose()
        {
            try
            {
                // Closes the device, detaches handlers and requests cancellation. Removing a new
                // delegate with the same target and method matches the one added, and any
                // exception is swallowed so Dispose does not throw.
                hid.CloseDevice();
                hid.DeviceConnected -= new HidRace.DelegateStatusConnected(deviceConnected);
                hid.DeviceRemoved -= new HidRace.DelegateStatusRemoved(deviceRemove);
                hid.EventRemoteCtrl -= new HidRace.DelegateRemoteControl(deviceCtrl);
                hid.DataReceived -= new HidRace.DelegateDataReceived(dataReceived);
                ReadWriteThread.DoWork -= new DoWorkEventHandler(ReadWriteThread_DoWork);
                ReadWriteThread.CancelAsync();
                ReadWriteThread.Dispose();

            }
            catch
            {
            }
        }
    }
}
