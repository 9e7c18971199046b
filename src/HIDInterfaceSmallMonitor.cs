/*
 * Bridges the small monitor HID device in three directions. send turns a named command and
 * parameter into eight bytes and writes them as a ReportYY. Received ReportYY reports and
 * connect/remove events are forwarded to the public delegates, and a background worker reopens the
 * device while hid.data.isHidConnected is false. The constructor starts that worker before
 * attaching the handlers, and Dispose closes the device, detaches them and cancels the worker. The
 * color mode stored by one command changes what a later screen-color command sends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
namespace ELREVEL
{
    public class HIDInterfaceSmallMonitor : IDisposable
    {
        private HidSmallMonitor hid = new HidSmallMonitor();
        public delegate void DelegateDataReceivedYY(object sender, ReportYY e);
        public DelegateDataReceivedYY eventDataReceived;

        //-------------------------------------------------------------------
        public delegate void DelegateUsbInserted(object sender, System.EventArgs e);
        public DelegateUsbInserted eventUsbInserted;
        public delegate void DelegateUsbRemoved(object sender, System.EventArgs e);
        public DelegateUsbRemoved eventUsbRemoved;
        /// <summary>
        /// Milliseconds between worker passes; with the 100 ms after each open attempt, a device
        /// that is not connected is retried about every 3.4 seconds.
        /// </summary>
        private int CHECK_AUTO_CONNECT = 3300;
        ///<summary>用于确认通讯连续到设备时，关闭线程用的标志.</summary>
        private bool ContinueConnectFlag = false;

        //----------------------------监听线程,用于检测设备连接断开--------------
        private BackgroundWorker ReadWriteThread = new BackgroundWorker();
        public HIDInterfaceSmallMonitor()
        {
            AutoConnect();
            hid.DeviceConnected += new HidSmallMonitor.DelegateStatusConnected(deviceConnected);
            hid.DeviceRemoved += new HidSmallMonitor.DelegateStatusRemoved(deviceRemove);
            hid.DataReceived += new HidSmallMonitor.DelegateDataReceived(dataReceived);
        }

        private void deviceConnected(object o, System.EventArgs e)
        {
            if (eventUsbInserted != null)
                eventUsbInserted(this, e);
        }

        private void deviceRemove(object o, System.EventArgs e)
        {
            // Only forwards the event; hid.data.isHidConnected is not changed here.
            if (eventUsbRemoved != null)
                eventUsbRemoved(this, e);
        }

        private void dataReceived(object o, ReportYY e)
        {
            // Forwards each report unchanged, with this wrapper as the sender.
            if (eventDataReceived != null)
                eventDataReceived(this, e);
        }

        public bool isOnline()
        {
            return hid.data.isHidConnected;
        }

        public void send(string data)
        {
            // ss.gwe1st yields op and vParam from the trimmed text. An op not listed leaves the
            // trimmed input in sc1, so raw hex text such as "51 52" is sent as typed.
            string sc1 = data.Trim();
            string vParam = "";
            string op = ss.gwe1st(sc1, ref vParam);
            switch (op)
            {
                case "基本分设定":
                    // vParam is appended as typed, so it must already be hex text to survive the
                    // byte parsing below.
                    sc1 = @"51 55 "+vParam;
                    break;
                case "分数确认":
                    sc1 = @"51 52";
                    break;
                case "组对码":
                    sc1 = @"44 4d "+md.FormatInt2HexByte(md.atoi(vParam));
                    break;
                case "组成绩设定":
                 string zucj ="";
                // The parameter holds a group number then a score. The group goes through
                // FormatInt2HexByte and the score through FormatIntTo3Chars, and both follow "51
                // 53".
                string zuhao = ss.gwe1st(vParam,ref zucj);
                string zuhaoHex = md.FormatInt2HexByte(md.atoi(zuhao));

                string zucjHex = md.FormatIntTo3Chars(md.atoi(zucj));
                sc1 = @"51 53 " + zuhaoHex+" "+zucjHex;
                    break;
                case "组成绩更新完毕":
                    sc1 = @"51 53 " ;
                    break;
                case "组绿色闪烁":
                    sc1 = @"4e 53 "+md.FormatInt2HexByte(md.atoi(vParam));
                    break;
                case "组蓝色闪烁":
                    sc1 = @"4C 53 "+md.FormatInt2HexByte(md.atoi(vParam));
                    break;
                case "多组红色闪烁":
                    sc1 = @"57 47 "+FormatAllRedZus(vParam);
                    break;
                case "分屏颜色模式":
                     // Stores the mode and sends nothing; the next 分屏颜色 command reads it.
                     hid.data.sDefaultColor.set("分屏色彩模式",vParam.Trim());
                    sc1 ="";
                    break;
                case "分屏颜色":
                    string tmp1 = vParam.Trim();
                    switch(tmp1)
                    {
                        case "蓝色": sc1 = "53 43 00";
                            break;
                        case "红色": sc1 = "53 43 01";
                            break;
                        case "绿色": sc1 = "53 43 02";
                            break;
                        case "青色": sc1 = "53 43 03";
                            break;
                        case "黄色": sc1 = "53 43 04";
                            break;
                        case "紫色": sc1 = "53 43 05";
                            break;
                    }
                    // In 单色 mode every color request becomes "53 43 00 01", overriding the color
                    // chosen above.
                    if (hid.data.sDefaultColor.get("分屏色彩模式")=="单色")
                    {
                        sc1 = @"53 43 00 01";
                    }
                    break;
            }
            if(sc1=="") return;

            // Spaces are removed and the text is padded with '0' to 16 hex digits, then read two
            // digits per byte. For example, "51 52" becomes 51 52 00 00 00 00 00 00, and digits
            // beyond the sixteenth are not sent.
            sc1 = sc1.Replace(" ", "").ToLower();
            sc1 = sc1.PadRight(16, '0');
            byte[] byData = new byte[8];
            for (int j1 = 0; j1 < 8; j1++)
            {
                // AllowHexSpecifier reads each pair as hex without a "0x" prefix, giving values
                // 0x00 to 0xFF.
                byData[j1] = (byte)int.Parse(sc1.Substring(j1 * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);

            }
            this.write(byData);
           
        }



        /// <summary>
        /// Sets one bit per group number, returning the bytes from pre_byte[0] to pre_byte[3] so
        /// the highest groups come first. Groups 1-8 go to pre_byte[3] (1 is 0x01, 8 is 0x80), 9-16
        /// to pre_byte[2], 17-24 to pre_byte[1] and 25-32 to pre_byte[0]. For "1 10 32" the bytes
        /// are 0x80, 0x00, 0x02, 0x01; numbers outside 1..32 are ignored and duplicates change
        /// nothing.
        /// </summary>
        private string FormatAllRedZus(string tmp_all)
        {
            int two_digit; byte[] pre_byte = new byte[5];
            for (int i = 0; i < ss.gweLength(tmp_all); i++)
            {
                two_digit = md.atoi(ss.gwe(tmp_all, i + 1));
                switch (two_digit)
                {
                    case 1 + 0: pre_byte[3] |= (0x01); break; //第一位
                    case 1 + 1: pre_byte[3] |= (0x02); break;
                    case 1 + 2: pre_byte[3] |= (0x04); break;
                    case 1 + 3: pre_byte[3] |= (0x08); break;
                    case 1 + 4: pre_byte[3] |= (0x10); break;
                    case 1 + 5: pre_byte[3] |= (0x20); break;
                    case 1 + 6: pre_byte[3] |= (0x40); break;
                    case 1 + 7: pre_byte[3] |= (0x80); break;
                    case 1 + 8: pre_byte[2] |= (0x01); break;
                    case 1 + 9: pre_byte[2] |= (0x02); break;
                    case 1 + 10: pre_byte[2] |= (0x04); break;
                    case 1 + 11: pre_byte[2] |= (0x08); break;
                    case 1 + 12: pre_byte[2] |= (0x10); break;
                    case 1 + 13: pre_byte[2] |= (0x20); break;
                    case 1 + 14: pre_byte[2] |= (0x40); break;
                    case 1 + 15: pre_byte[2] |= (0x80); break;
                    case 1 + 16: pre_byte[1] |= (0x01); break;
                    case 1 + 17: pre_byte[1] |= (0x02); break;
                    case 1 + 18: pre_byte[1] |= (0x04); break;
                    case 1 + 19: pre_byte[1] |= (0x08); break;
                    case 1 + 20: pre_byte[1] |= (0x10); break;
                    case 1 + 21: pre_byte[1] |= (0x20); break;
                    case 1 + 22: pre_byte[1] |= (0x40); break;
                    case 1 + 23: pre_byte[1] |= (0x80); break;
                    case 1 + 24: pre_byte[0] |= (0x01); break;
                    case 1 + 25: pre_byte[0] |= (0x02); break;
                    case 1 + 26: pre_byte[0] |= (0x04); break;
                    case 1 + 27: pre_byte[0] |= (0x08); break;
                    case 1 + 28: pre_byte[0] |= (0x10); break;
                    case 1 + 29: pre_byte[0] |= (0x20); break;
                    case 1 + 30: pre_byte[0] |= (0x40); break;
                    case 1 + 31: pre_byte[0] |= (0x80); break;
                    default: break;
                }
            }
            return md.FormatInt2HexByte(pre_byte[0]) + " " + md.FormatInt2HexByte(pre_byte[1]) + " " + md.FormatInt2HexByte(pre_byte[2]) + " " + md.FormatInt2HexByte(pre_byte[3]);
        }

        private void write(byte[] byData)
        {
            // Copies the bytes into a fresh array before wrapping them in a ReportYY with 0 as its
            // first argument, so the caller's array itself is not handed over.
            byte[] arrByte = new byte[byData.Length];
            Array.Copy(byData, arrByte, byData.Length);
            hid.Write(new ReportYY(0, arrByte));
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
            // Sets the loop flag, hooks the work handler and starts the worker. The constructor
            // calls it once, since RunWorkerAsync throws while the worker is busy.
            ContinueConnectFlag = true;
            ReadWriteThread.DoWork += new DoWorkEventHandler(ReadWriteThread_DoWork);
            ReadWriteThread.WorkerSupportsCancellation = true;  //确认支持异步取消
            ReadWriteThread.RunWorkerAsync();
        }
        //---------------Read and write thread--------------------
        private void ReadWriteThread_DoWork(object sender, DoWorkEventArgs e)
        {
            // Each pass checks for cancellation, tries to open the device when not connected, then
            // sleeps. Exceptions are swallowed so polling continues after a failed pass.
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
                    // worker may sleep about 3.4 seconds before closing the device and exiting.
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
            HidSmallMonitor.HID_RETURN hidReturn = hid.OpenDevice();
            if (hidReturn == HidSmallMonitor.HID_RETURN.SUCCESS)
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
                // Closes the device, detaches the three handlers and requests cancellation.
                // Removing a new delegate with the same target and method matches the one added,
                // and exceptions are swallowed so Dispose does not throw.
                hid.CloseDevice();
                hid.DeviceConnected -= new HidSmallMonitor.DelegateStatusConnected(deviceConnected);
                hid.DeviceRemoved -= new HidSmallMonitor.DelegateStatusRemoved(deviceRemove);
                hid.DataReceived -= new HidSmallMonitor.DelegateDataReceived(dataReceived); 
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
