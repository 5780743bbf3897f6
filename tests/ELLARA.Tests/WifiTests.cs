/*
 * Checks the main window's UDP path, both against a stub Board on the loopback address and by
 * feeding frames straight into udp_server_deal. It covers searching, connecting and sampling,
 * reading the system info, and sending settings, calibration and drive values. It also covers the
 * timer that puts pending commands before samples. Answer maps each request's code to a reply
 * built with Kit.Reply, and SystemInfo builds the data that the 0x17 reply carries. Most tests
 * compare board.Got, the payloads the board received, after skipping the first 11, the count a
 * search leaves. The expected bytes are therefore exactly a command code, a length and the values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using QUAROTEC;
using Xunit;

namespace ELLARA.Tests
{
    public class WifiTests
    {
        public WifiTests()
        {
            Kit.Reset();
        }

        /// <summary>The board answers status to search and read, system info to 0x17, a setting with its code, the gimbal not.</summary>
        static byte[][] Answer(byte[] p)
        {
            // The code is the first two payload bytes, high byte first. An empty array means the
            // board sends nothing, as for the gimbal codes tested below.
            int code = p[0] << 8 | p[1];
            if (code == 0x03 || code == 0x05)
                return new[] { Kit.Reply(code, Kit.Status(16, 4, 0)) };
            if (code == 0x17)
                return new[] { Kit.Reply(code, SystemInfo()) };
            return code >= 0xC0 ? new byte[0][] : new[] { Kit.Reply(code, new byte[0]) };
        }

        /// <summary>What BMS_SYS_Data reads: 100000 mAh, versions, package, serial, limiter off, inverter 0, address 1,
        /// 2 in parallel, display 1, 485 type 0, project, limits 50000 mA, 3600 mV, 2800 mV, 100000 mA.</summary>
        static byte[] SystemInfo()
        {
            // Fields are big-endian: 100000 mAh, then the version words 0x01020304 and 0x00010002,
            // which the window shows as 102030405 and 10002.
            var d = new List<byte>(Kit.Be(100000, 4).Concat(Kit.Be(0x01020304, 4)).Concat(Kit.Be(0x00010002, 4)));
            d.Add(4);
            d.AddRange(Encoding.ASCII.GetBytes("PACK" + Board.Sn));
            d.AddRange(new byte[] { 0x00, 0, 1, 2, 0, 0, 0, 0, 1, 5, 0, 0 });
            // The project name fills a fixed 32 bytes, padded with NULs.
            d.AddRange(Encoding.ASCII.GetBytes("ROBOT".PadRight(32, '\0')));
            // The limits are stored in units of 100: 0x01F4 is 500 for 50000 mA, 36 and 28 stand
            // for 3600 and 2800 mV, and 0x03E8 is 1000 for 100000 mA.
            d.AddRange(new byte[] { 0, 0, 0, 0, 0x01, 0xF4, 0, 36, 0, 28, 0x03, 0xE8 });
            return d.ToArray();
        }

        static void Deal(MainForm fm, byte[] frame)
        {
            wifi_udp.udp_server_deal(fm, frame.Length, frame);
        }

        [Fact]
        public void Search_lists_the_board_once_and_its_row_becomes_the_target()
        {
            using (var board = new Board(Answer))
            using (MainForm fm = Kit.Window())
            {
                Kit.Press(fm.btn_search);
                // Search is done when the button is enabled again and the board has had 11
                // requests. The extra 0.3 wait lets late answers arrive, so a single list item
                // shows that repeated answers add no row.
                Assert.True(Kit.Pump(() => fm.btn_search.Enabled && board.Got.Count == 11));
                Kit.Pump(() => false, 0.3);

                Assert.Equal("127.0.0.1", fm.lab_udp_ip.Text);
                Assert.Single(fm.wifi_list.Items);
                // Selecting the row and running the message loop copies type, IP and serial into
                // the target fields.
                fm.wifi_list.Items[0].Selected = true;
                Application.DoEvents();
                Assert.Equal(new[] { "BMS", "127.0.0.1", Board.Sn }, new[] { fm.txt_equtype.Text, fm.txt_equip.Text, fm.txt_equsn.Text });
            }
        }

        [Fact]
        public void Connect_samples_shows_the_values_and_saves_a_row_per_sample()
        {
            Kit.DeleteSaveData();
            try
            {
                using (var board = new Board(Answer))
                using (MainForm fm = Kit.Window())
                {
                    // Kit.Connect with true starts sampling. The wait ends after two status reads,
                    // then btn_select is pressed and the loop runs briefly.
                    Kit.Connect(fm, true);
                    Assert.True(Kit.Pump(() => board.Codes.Count(c => c == 0x05) == 2, 8));
                    Kit.Press(fm.btn_select);
                    Kit.Pump(() => false, 0.5);

                    // The first poll reads the system info silently, then each poll reads the status.
                    Assert.Equal(new[] { 0x17, 0x05, 0x05 }, board.Codes.Skip(11));
                    Assert.Empty(Kit.Boxes);
                    Assert.Equal("-5200", fm.CCurrent.Text);
                    Assert.Equal("3315", fm.dataGridView.Rows[15].Cells[1].Value);
                    // Kit.SaveData lists candidate paths, of which exactly one exists. Each sample
                    // writes a row starting with an apostrophe that holds the current -5200 and
                    // capacity 98000.
                    string[] rows = File.ReadAllLines(Kit.SaveData().Single(File.Exists));
                    Assert.Equal(2, rows.Count(r => r.StartsWith("'") && r.Contains(",-5200,98000,")));
                }
            }
            finally
            {
                Kit.DeleteSaveData();
            }
        }

        [Fact]
        public void Read_info_fills_the_system_info()
        {
            using (var board = new Board(Answer))
            using (MainForm fm = Kit.Window())
            {
                // Only the read-info box may appear, so the read on connect shows none. The fields
                // come from SystemInfo, and address 1 is labelled Master.
                Kit.Connect(fm, false);
                Kit.Press(fm.btn_readsys);
                Assert.True(Kit.Pump(() => Kit.Boxes.Count > 0));

                Assert.Equal(Kit.Text("Read_information", "successful"), Kit.Boxes.Single());
                Assert.Equal(new[] { "100000", "102030405", "10002", Board.Sn, "2", "3600", "100000" },
                    new[] { fm.set_cap.Text, fm.soft_ver.Text, fm.hardware_ver.Text, fm.text_sn.Text, fm.tbox_parallel_num.Text,
                        fm.tb_single_max_chg_volt.Text, fm.tb_single_max_dsg_current.Text });
                Assert.Equal(Kit.Text("address") + "1(" + Kit.Text("Master") + ")", fm.lbl_bms_addr.Text);
            }
        }

        [Fact]
        public void Set_remaining_capacity_reaches_the_board_with_the_value_entered()
        {
            using (var board = new Board(Answer))
            using (MainForm fm = Kit.Window())
            {
                Kit.Connect(fm, false);
                Kit.Press(fm.btn_setname);
                fm.set_cap.Text = "63700";
                // The 63700 entered goes out after code 0x1D and length 4 as four big-endian
                // bytes, since 0xF8D4 is 63700.
                Kit.Press(fm.btn_set_rcap);
                Assert.True(Kit.Pump(() => Kit.Boxes.Count > 0));

                Assert.Equal(new byte[] { 0x00, 0x1D, 0x00, 0x04, 0x00, 0x00, 0xF8, 0xD4 }, board.Got.Last());
                Assert.Equal(Kit.Text("Set_remain_capacity", "successful"), Kit.Boxes.Single());
            }
        }

        [Fact]
        public void Calibration_sends_the_entered_voltage_and_current_and_asks_for_an_empty_voltage()
        {
            using (var board = new Board(Answer))
            using (MainForm fm = Kit.Window())
            {
                Kit.Connect(fm, false);
                Kit.Press(fm.btn_volt);
                // The first press, with no voltage entered, shows the prompt and sends nothing.
                Assert.True(Kit.Pump(() => Kit.Boxes.Count == 1));
                fm.check_volt.Text = "3300";
                fm.check_current.Text = "-2000";
                // 3300 goes out as 0x0CE4 in two bytes, and -2000 as 0x000007D0 in four.
                Kit.Press(fm.btn_volt);
                Kit.Press(fm.btn_current);
                Assert.True(Kit.Pump(() => Kit.Boxes.Count == 3));

                // The current goes out as its magnitude.
                Assert.Equal(new[] {
                    new byte[] { 0x00, 0x10, 0x00, 0x02, 0x0C, 0xE4 },
                    new byte[] { 0x00, 0x11, 0x00, 0x04, 0x00, 0x00, 0x07, 0xD0 } }, board.Got.Skip(11));
                Assert.Equal(new[] { Kit.Text("Please_input_the_voltage_value"), Kit.Text("Voltage_calibration", "successful"),
                    Kit.Text("Current_calibration", "successful") }, Kit.Boxes);
            }
        }

        [Fact]
        public void Board_parameters_reach_the_board_with_the_chosen_values()
        {
            using (var board = new Board(Answer))
            using (MainForm fm = Kit.Window())
            {
                Kit.Connect(fm, false);
                // Each confirmed setting reads the system info again, which rewrites the limits.
                fm.tb_single_max_chg_volt.Text = "3650";
                fm.tb_single_min_dsg_volt.Text = "2899";
                fm.tb_single_max_chg_current.Text = "45000";
                fm.tb_single_max_dsg_current.Text = "120050";
                // The limits go out in units of 100, truncated: 3650 becomes 36, 2899 becomes 28,
                // 45000 becomes 0x01C2 (450), and 120050 becomes 0x04B0 (1200).
                Kit.Press(fm.btn_set_inv_param);
                Assert.True(Kit.Pump(() => Kit.Boxes.Count == 1));
                // Index 1 of the limiter box goes out as 0xAA. The other boxes send their selected
                // index as the single data byte.
                fm.box_xlmk.SelectedIndex = 1;
                fm.cbb_bms_addr.SelectedIndex = 3;
                fm.cbb_inv_type.SelectedIndex = 5;
                fm.cbb_display_type.SelectedIndex = 2;
                fm.cbb_inv_485_type.SelectedIndex = 7;
                foreach (Button button in new[] { fm.btn_xlmk, fm.btn_set_bms_addr, fm.btn_set_inv_type, fm.btn_set_display_type, fm.btn_set_inv_485_type })
                    Kit.Press(button);
                // The re-read 0x17 requests are filtered out. Boxes arrive in press order, so box
                // 1 belongs to the limiter.
                Assert.True(Kit.Pump(() => Kit.Boxes.Count == 6, 15));

                Assert.Equal(new[] {
                    new byte[] { 0x00, 0x1F, 0x00, 0x08, 0, 36, 0, 28, 0x01, 0xC2, 0x04, 0xB0 },
                    new byte[] { 0x00, 0x15, 0x00, 0x01, 0xAA },
                    new byte[] { 0x00, 0x18, 0x00, 0x01, 3 },
                    new byte[] { 0x00, 0x16, 0x00, 0x01, 5 },
                    new byte[] { 0x00, 0x1C, 0x00, 0x01, 2 },
                    new byte[] { 0x00, 0x1E, 0x00, 0x01, 7 } }, board.Got.Skip(11).Where(p => p[1] != 0x17));
                Assert.Equal(Kit.Text("Set_limiter", "successful"), Kit.Boxes[1]);
            }
        }

        [Fact]
        public void Pwm_and_gimbal_values_reach_the_board()
        {
            using (var board = new Board(Answer))
            using (MainForm fm = Kit.Window())
            {
                Kit.Connect(fm, false);
                fm.motor_pwm.Text = "1200";
                fm.teer_pwm.Text = "-200";
                fm.edt_dj1.Text = "90";
                fm.edt_dj2.Text = "10";
                fm.edt_dj3.Text = "170";
                // 1200 goes out as 0x04B0, and -200 as its 16-bit two's complement 0xFF38, both
                // high byte first. Gimbal angles go out low byte first, so 90 is sent as 90, 0.
                Kit.Press(fm.btn_set_pwm);
                Kit.Press(fm.btn_dj1);
                Kit.Press(fm.btn_dj2);
                Kit.Press(fm.btn_dj3);
                // The gimbal codes get no reply, so the test waits for the count of sent payloads,
                // 11 plus 4, not for boxes.
                Assert.True(Kit.Pump(() => board.Got.Count == 11 + 4));

                Assert.Equal(new[] {
                    new byte[] { 0x00, 0xAA, 0x00, 0x04, 0x04, 0xB0, 0xFF, 0x38 },
                    new byte[] { 0x00, 0xC0, 0x00, 0x02, 90, 0 },
                    new byte[] { 0x00, 0xC1, 0x00, 0x02, 10, 0 },
                    new byte[] { 0x00, 0xC2, 0x00, 0x02, 170, 0 } }, board.Got.Skip(11));
            }
        }

        [Fact]
        public void Requests_leave_no_socket_open()
        {
            using (var board = new Board())
            using (MainForm fm = Kit.Window())
            {
                Kit.Target();
                // Counting entries in /proc/self/fd counts this process's open descriptors, which
                // works only on Linux. Fifty requests may leave at most 5 more open.
                int before = Directory.GetFileSystemEntries("/proc/self/fd").Length;
                for (int n = 0; n < 50; n++)
                    wifi_udp.Wifi_Send_BMS_Func(fm, wifi_udp.udp_read_bms);
                Assert.True(Kit.Pump(() => board.Got.Count == 50));

                Assert.InRange(Directory.GetFileSystemEntries("/proc/self/fd").Length, 0, before + 5);
            }
        }

        [Fact]
        public void Without_an_answer_the_status_strip_shows_the_timeout()
        {
            using (MainForm fm = Kit.Window())
            {
                // The board answers only while Kit.Connect runs. Once it is disposed, the read
                // gets no reply and the timeout count reaches com_timout.
                using (new Board(Answer))
                    Kit.Connect(fm, false);
                Kit.Press(fm.btn_readsys);
                Assert.True(Kit.Pump(() => fm.StripStatus2.Text == Kit.Text("Communication_Status", "Communication_timeout")));
                Assert.Equal(MainForm.com_timout, MainForm.timout_count);
            }
        }

        [Fact]
        public void Search_keeps_one_row_per_IP()
        {
            using (MainForm fm = Kit.Window())
            {
                // With Search_EQU set, status replies are listed. A second serial from a known IP
                // adds no row and keeps the first, while a new IP adds one.
                MainForm.Search_EQU = true;
                byte[] status = Kit.Reply(0x03, Kit.Status(16, 4, 0));
                Deal(fm, Board.Frame("127.0.0.1", Board.Sn, status));
                Deal(fm, Board.Frame("127.0.0.1", "ELB2412160000002", status));
                Deal(fm, Board.Frame("127.0.0.2", "ELB2412160000002", status));

                Assert.Equal(new[] { "127.0.0.1 " + Board.Sn, "127.0.0.2 ELB2412160000002" },
                    fm.wifi_list.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text + " " + i.SubItems[3].Text));
            }
        }

        [Fact]
        public void A_frame_too_short_is_ignored_and_one_with_a_wrong_CRC_shows_the_timeout()
        {
            using (MainForm fm = Kit.Window())
            {
                MainForm.Search_EQU = true;
                string before = fm.StripStatus2.Text;
                byte[] frame = Board.Frame("127.0.0.1", Board.Sn, Kit.Reply(0x03, Kit.Status(16, 4, 0)));
                // The CRC holds but the serial is cut short.
                Deal(fm, Kit.WithCrc(frame.Take(20)));
                // A frame that passes the check yet is too short leaves the status strip
                // unchanged.
                Assert.Equal(before, fm.StripStatus2.Text);

                // Flipping the last byte fails the check, which the strip reports as a timeout,
                // and no row is listed.
                frame[frame.Length - 1] ^= 0xFF;
                Deal(fm, frame);
                Assert.Equal(Kit.Text("Port_Status", "Communication_timeout"), fm.StripStatus2.Text);
                Assert.Empty(fm.wifi_list.Items);
            }
        }

        [Fact]
        public void A_status_reply_longer_than_257_bytes_is_accepted()
        {
            using (MainForm fm = Kit.Window())
            {
                // Kit.Status(24, 4, 128) makes a 272-byte frame, beyond 257. Volt[23] and
                // ext_buf[127], read from far into the reply, prove the whole reply was parsed.
                byte[] frame = Board.Frame("127.0.0.1", Board.Sn, Kit.Reply(0x05, Kit.Status(24, 4, 128)));
                Assert.Equal(272, frame.Length);
                Deal(fm, frame);

                Assert.Equal(Kit.Text("Communication_Status", "normal"), fm.StripStatus2.Text);
                Assert.Equal("-5200", fm.CCurrent.Text);
                Assert.Equal(3323, Deal_Data.BMS.Volt[23]);
                Assert.Equal(127, Deal_Data.BMS.ext_buf[127]);
            }
        }

        [Fact]
        public void A_pending_command_goes_before_the_sample_and_the_sample_waits_its_interval()
        {
            using (var board = new Board())
            using (MainForm fm = Kit.Window())
            {
                wifi_udp.StartReceive(fm);
                Kit.Target();
                fm.soft_ver.Text = "1";
                fm.set_cap.Text = "20000";
                MainForm.BTN_Sample = MainForm.BTN_SetCap = true;
                // TimeSet 1000 ms: ten ticks from one request to the next.
                for (int tick = 1; tick <= 10; tick++)
                    wifi_udp.wifi_timer_task(fm);
                Kit.Pump(() => false, 0.3);
                // With both flags set, ten ticks send only the pending 0x14 command. One more tick
                // sends the 0x05 sample.
                Assert.Equal(new[] { 0x14 }, board.Codes);

                wifi_udp.wifi_timer_task(fm);
                Assert.True(Kit.Pump(() => board.Got.Count == 2));
                Assert.Equal(new[] { 0x14, 0x05 }, board.Codes);
            }
        }

        [Fact]
        public void Set_remaining_capacity_sends_nothing_when_empty_or_out_of_range()
        {
            using (var board = new Board())
            using (MainForm fm = Kit.Window())
            {
                Kit.Target();
                // Empty text and 50 each raise their own box, the prompt and the range error, and
                // board.Got stays empty.
                foreach (string value in new[] { "", "50" })
                {
                    fm.set_cap.Text = value;
                    Kit.Answering(() => wifi_udp.Wifi_Send_BMS_Func(fm, wifi_udp.udp_set_remain_cap));
                }
                Kit.Pump(() => false, 0.3);

                Assert.Equal(new[] { Kit.Text("Please_enter_the_capacity_value"), Kit.Text("Input_capacity_data_error") }, Kit.Boxes);
                Assert.Empty(board.Got);
            }
        }
    }
}
