using System.Collections.Generic;
using ELREVEL.Stubs;
using Xunit;

namespace ELREVEL.Tests
{
    public class HIDInterfaceRaceTests : ReceiverTest
    {
        private readonly StubHidDevice device;
        /// <summary>
        /// Handlers run on the receiver's reader thread, so every access goes through the lock.
        /// </summary>
        private readonly List<string> events = new List<string>();

        public HIDInterfaceRaceTests()
        {
            device = list.Plug(new StubHidDevice(HidRace.VENDOR_ID, HidRace.PRODUCT_ID));
        }

        private HIDInterfaceRace connect(string init = null)
        {
            // A non-null init is passed to the constructor unchanged.
            var race = init == null ? new HIDInterfaceRace() : new HIDInterfaceRace(init);
            race.eventDataReceivedRED += (o, e) => { lock (events) events.Add("RED " + e.zuId + " " + e.time); };
            race.eventDataReceivedGREEN += (o, e) => { lock (events) events.Add("GREEN " + e.zuId + " " + e.time); };
            waitFor(race.isOnline);
            return race;
        }

        /// <summary>
        /// Delivers a station report, time 0A B7, with each group's state (3 = "11" pressed, 2 = "10"
        /// reset) as group, state pairs, and waits until it raised `expected` events in all.
        /// </summary>
        private string[] station(int expected, byte byte9, params int[] groupStates)
        {
            // 13 bytes so that byte 12, the remote key, is present and zero; HidRace.OnReport
            // treats any non-zero key as a remote report instead. For example, group 5 with state
            // 3 gives g = 4, so p[4] |= 3; group 10 would give p[1] |= 3 << 2.
            var p = new byte[13];
            for (int i = 0; i < groupStates.Length; i += 2)
            {
                int g = groupStates[i] - 1;
                p[g % 8] |= (byte)(groupStates[i + 1] << (2 * (g / 8)));
            }
            p[8] = byte9;
            p[10] = 0x0A;
            p[11] = 0xB7;
            device.Report(p);
            // Returns a copy of all events so far. A call whose expected count is already reached
            // returns at once.
            waitFor(() => { lock (events) return events.Count >= expected; });
            lock (events) return events.ToArray();
        }

        [Fact]
        public void reopens_the_receiver_after_it_is_plugged_back()
        {
            using (var race = connect("qzrtvkpw300"))
            {
                bool removed = false, inserted = false;
                race.eventUsbRemoved += (o, e) => removed = true;
                race.eventUsbInserted += (o, e) => inserted = true;
                unplugAndPlugBack(device, race.isOnline, () => removed, () => inserted);
            }
            // A second instance connects to the same device after the first is disposed.
            using (var race = connect())
                Assert.True(race.isOnline());
        }

        [Fact]
        public void presses_are_reported_once_in_arrival_order()
        {
            using (var race = connect())
            {
                // Group 5 is pressed (RED 5). Then group 2 is pressed (RED 2) while group 5
                // repeats. Then the same report again, where the repeat must add nothing, which
                // the exact list checks. Then group 2 goes to state 2 (GREEN 2). Last, red report
                // byte 0x86, which the test expects as RED 7.
                station(1, 0, 5, 3);
                station(2, 0, 5, 3, 2, 3);
                station(2, 0, 5, 3, 2, 3);
                station(3, 0, 5, 3, 2, 2);
                string[] seen = station(4, 0x80 + 6, 5, 3, 2, 2);
                Assert.Equal(new[] { "RED 5 30000", "RED 2 30000", "GREEN 2 30000", "RED 7 30000" }, seen);
                Assert.Equal("5 2 7", race.getAllRedZu());
                Assert.Equal("2", race.getAllGreenZu());
                // Group 2 appears twice because its red and green arrivals are both kept in order.
                Assert.Equal("5 2 2 7", race.getAllZuIdByOrder());
                Assert.Equal("30000 30000 30000 30000", race.getAllZuTimeByOrder());
            }
        }

        [Fact]
        public void a_reset_starts_a_new_round()
        {
            using (var race = connect())
            {
                station(1, 0, 5, 3);
                race.send("复位");
                station(2, 0, 5, 3);
                // The reset writes its report, and afterwards group 5's second press counts as a
                // new arrival, so the order holds only "5".
                Assert.Equal("05 52 41 00 00 00 00 00", sent(device)[0]);
                Assert.Equal("5", race.getAllZuIdByOrder());
            }
        }

        [Fact]
        public void SemiAuto321_resets_the_green_groups_on_a_red_report()
        {
            using (var race = connect())
            {
                race.setMode(RaceMode.SemiAuto321);
                station(1, 0, 2, 2);
                // In SemiAuto321, the red report 0x84 gives RED 5 and makes the host write one
                // report. Group 2 in state 2 then raises GREEN again, for a third event.
                string[] seen = station(2, 0x80 + 4, 2, 2);
                Assert.Equal(new[] { "GREEN 2 30000", "RED 5 30000" }, seen);
                Assert.Equal(new[] { "05 52 01 00 00 00 00 00" }, sent(device));
                station(3, 0, 2, 2);
            }
        }

        [Fact]
        public void presses_during_the_321_display_get_the_preset_slot_times()
        {
            using (var race = connect("qzrtvkpw300"))
            {
                // While the 3-second prepare shows, the first two arrivals get negative times in
                // adjacent ranges. The arrival after normal time starts gets the station's time.
                race.send("LED:抢答计时:3秒预备 3");
                station(1, 0, 5, 3);
                station(2, 0, 5, 3, 2, 3);
                race.send("LED:抢答计时:正常时间 10");
                station(3, 0, 5, 3, 2, 3, 7, 3);
                string[] times = race.getAllZuTimeByOrder().Split(' ');
                Assert.InRange(int.Parse(times[0]), -999, -969);
                Assert.InRange(int.Parse(times[1]), -968, -938);
                Assert.Equal("30000", times[2]);
            }
        }

        [Fact]
        public void sim_runs_the_analysis_only_with_the_prefix()
        {
            using (var race = connect())
            {
                // 32 states with group 3 at "11". Without the prefix no event is raised. The
                // assert follows without waitFor, so the test relies on sim raising its events
                // before it returns.
                string states = "00 00 11" + string.Concat(System.Linq.Enumerable.Repeat(" 00", 29));
                race.sim(states, "00", "00", "0A B7");
                race.sim("qzrtvkpw" + states, "00", "00", "0A B7");
                Assert.Equal(new[] { "RED 3 30000" }, events);
            }
        }

        [Fact]
        public void the_screen_colours_are_chosen_then_applied()
        {
            using (var race = connect())
            {
                race.setScreen("待机", "红色");
                race.setScreen("无此状态", "红色");
                // The standby report still carries blue (4C) because the chosen red applies only
                // with setScreenCompletedAndStandby, which then writes red (49).
                race.setScreenStandby();
                race.setScreenCompletedAndStandby();
                Assert.Equal("红色", race.getScreen("待机"));
                // An unknown state is not stored, so it reads back as empty.
                Assert.Equal("", race.getScreen("无此状态"));
                Assert.Contains("待机=红色", race.getScreenAll());
                Assert.Equal(new[] { "05 73 4C 00 00 00 00 00", "05 73 49 00 00 00 00 00" }, sent(device));
            }
        }

        [Fact]
        public void commands_become_reports_and_bad_ones_send_nothing()
        {
            using (var race = connect())
            {
                race.send("按钮复位 3");
                race.send("按钮复位 33");
                race.send("LED:红色显示组号 12");
                race.send("LED:待机显示组号 0");
                race.send("组对码 3 常亮 中快 蓝色 高亮");
                race.send("组灯光预览 呼吸 中快 蓝色 高亮");
                race.send("LED:抢答计时:3秒预备 1");
                race.send("LED:抢答计时:3秒预备 4");
                race.send("LED:抢答计时:正常时间 120");
                race.send("LED:答题计时:<10秒 7");
                race.send("05 4E 1F");
                race.send("未知命令");
                // Twelve sends give eight reports: button 33, standby group 0, prepare 4 and the
                // unknown command write nothing. Group 12 is written as 0C, while 120 is written
                // as 01 20. The codes 49, 4A and 4B are the red, green and yellow of the default
                // prepare, normal and <10s colours.
                Assert.Equal(new[] {
                    "05 52 02 00 00 00 00 00",
                    "05 73 49 1F 0C 00 00 00",
                    "05 4C 02 5C 00 00 00 00",
                    "05 53 9C 00 00 00 00 00",
                    "05 73 49 3F F1 00 00 00",
                    "05 73 4A 01 20 00 00 00",
                    "05 73 4B 00 07 00 00 00",
                    "05 4E 1F 00 00 00 00 00" }, sent(device));
            }
        }

        [Fact]
        public void a_remote_key_reaches_the_host()
        {
            using (var race = connect())
            {
                ReportRtCtrl key = null;
                race.eventRemoteCtrlReceived += (o, e) => key = e;
                var p = new byte[13];
                p[0] = 0x03;
                // A non-zero byte 12 routes the report to the remote event only, so no RED or
                // GREEN event may appear even though group 1 shows pressed.
                p[12] = 0x21;
                device.Report(p);
                waitFor(() => key != null);
                Assert.Equal(0x21, key.key);
                Assert.Empty(events);
            }
        }

        [Fact]
        public void dispose_closes_the_receiver()
        {
            var race = connect();
            race.Dispose();
            race.send("复位");
            Assert.False(race.isOnline());
            Assert.Empty(device.Written);
        }

        [Fact]
        public void a_group_reset_lets_the_group_report_again()
        {
            using (var race = connect())
            {
                station(1, 0, 5, 3);
                // After a group reset, group 5's unchanged press must raise a second event.
                race.send("复位组 5");
                station(2, 0, 5, 3);
            }
        }
    }
}
