/*
 * Checks the firmware upgrade over UDP. Tests build Intel HEX lines in memory, start the upgrade
 * as the Upgrade button would, and answer the board's steps either by hand or through a stub
 * board. The handshake runs as 0x61 and 0x62 replies, each followed by a UDP_OTA_Task tick. Data
 * frames with code 0x63 then go out, and a 0x65 frame ends the transfer. Sent reads the last frame
 * Upgrade built from hex_buf and hex_num, and the board's image file is compared with the bytes
 * the records place at their addresses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using QUAROTEC;
using Xunit;

namespace ELLARA.Tests
{
    public class UpgradeTests
    {
        public UpgradeTests()
        {
            Kit.Reset();
            Kit.Target();
        }

        /// <summary>Image byte i, so that a frame taken from the wrong place shows.</summary>
        static byte[] Image(int start, int count)
        {
            // 251 divides neither 16 nor 1024, so a record or frame copied from a wrong offset
            // holds different bytes; for example, byte 1024 is 20, not 0.
            return Enumerable.Range(start, count).Select(i => (byte)(i % 251)).ToArray();
        }

        /// <summary>One Intel HEX record: byte count, address, type, data, checksum.</summary>
        static string Record(int addr, int type, byte[] data)
        {
            byte[] rec = new[] { (byte)data.Length }.Concat(Kit.Be(addr, 2)).Concat(new[] { (byte)type }).Concat(data).ToArray();
            // The checksum is the two's complement of the low byte of the sum of all record bytes.
            // For the end record 00 0000 01 the sum is 1, so the checksum is FF.
            return ":" + string.Concat(rec.Select(b => b.ToString("X2"))) + ((byte)-rec.Sum(b => (int)b)).ToString("X2");
        }

        /// <summary>An Intel HEX file: an address record, 16-byte data records from 0x1000, the end record.</summary>
        static string[] Hex(int records)
        {
            // The type 04 record sets the upper address to 0, so each data record's 16-bit address
            // is its full address.
            var lines = new List<string> { ":020000040000FA" };
            for (int r = 0; r < records; r++)
                lines.Add(Record(0x1000 + 16 * r, 0, Image(16 * r, 16)));
            lines.Add(":00000001FF");
            return lines.ToArray();
        }

        static byte[] Sent()
        {
            return Upgrade.hex_buf.Take((int)Upgrade.hex_num).ToArray();
        }

        /// <summary>A reply from the board, as udp_server_deal hands it on.</summary>
        static void Reply(MainForm fm, params byte[] payload)
        {
            wifi_udp.Wifi_Data_Process(fm, payload.Length, payload);
        }

        /// <summary>Clicks Upgrade with hex_lines loaded, as open_hex leaves it, and answers Yes.</summary>
        static void Start(MainForm fm, string[] lines)
        {
            Upgrade.hex_lines = lines;
            fm.btn_updata.Enabled = true;
            // Kit.Answering supplies Yes to the box the click shows, so the upgrade goes ahead.
            Kit.Answering(() => Kit.Press(fm.btn_updata), DialogResult.Yes);
        }

        /// <summary>Start with 3 records, then the board enters OTA mode and erases, and the first data frame goes out.</summary>
        static void StartWriting(MainForm fm)
        {
            Start(fm, Hex(3));
            // A UDP_OTA_Task tick follows each reply. This leaves the state at 0x63 with the first
            // data frame sent, as the ack test checks.
            Reply(fm, 0x00, 0x61, 0, 0);
            wifi_udp.UDP_OTA_Task(fm);
            Reply(fm, 0x00, 0x62, 0, 0);
            wifi_udp.UDP_OTA_Task(fm);
        }

        [Fact]
        public void Write_to_flash_sends_64_records_a_frame_then_the_end_frame()
        {
            using (MainForm fm = Kit.Window())
            {
                Upgrade.hex_lines = Hex(70);
                // As Start_Updata sets them.
                Upgrade.now_lines = 1;
                Upgrade.all_lines = Upgrade.hex_lines.Length;

                // Hex(70) gives 72 lines, and now_lines 1 skips the address record. The first
                // frame carries 0x1000 and 0x0400, which is 1024 bytes from 64 records. The second
                // carries 0x1400 and 0x0060, the remaining 6 records' 96 bytes.
                Upgrade.Write_To_Flash(fm);
                Assert.Equal(new byte[] { 0x00, 0x63, 0, 0, 0x10, 0x00, 0x04, 0x00 }.Concat(Image(0, 1024)), Sent());
                Upgrade.Write_To_Flash(fm);
                Assert.Equal(new byte[] { 0x00, 0x63, 0, 0, 0x14, 0x00, 0x00, 0x60 }.Concat(Image(1024, 96)), Sent());
                Upgrade.Write_To_Flash(fm);
                // With all records sent, the third call builds the end frame 00 65 00 00 with its
                // check, and progress reads 100%.
                Assert.Equal(Kit.WithCrc(new byte[] { 0x00, 0x65, 0, 0 }), Sent());
                Assert.Equal("100%", fm.lab_bfb.Text);
            }
        }

        [Fact]
        public void Upgrade_through_the_window_leaves_the_records_data_on_the_board()
        {
            using (var board = new StubBoard(false))
            using (MainForm fm = Kit.Window())
            {
                Kit.Connect(fm, false);
                Start(fm, Hex(150));
                Assert.Equal(Kit.Text("Restart_the_device_for_program_upgrade"), Kit.Boxes.Single());
                // While the transfer runs, both the file and Upgrade buttons stay disabled.
                // Upgrade is enabled again when the transfer ends, and the pump waits for that
                // with a limit of 20.
                Assert.False(fm.open_hex.Enabled || fm.btn_updata.Enabled);
                Assert.True(Kit.Pump(() => fm.btn_updata.Enabled, 20));

                Assert.Contains(Kit.Text("upgrade_completed"), fm.text_updata.Text);
                Assert.Equal("100%", fm.lab_bfb.Text);
                // 150 contiguous records from 0x1000 fill the image with exactly Image(0, 2400).
                Assert.Equal(Image(0, 16 * 150), File.ReadAllBytes(board.ImagePath));
            }
        }

        [Fact]
        public void A_short_record_an_address_jump_and_a_frame_that_starts_with_another_record_land_where_the_file_puts_them()
        {
            var lines = new List<string> { ":020000040000FA" };
            var flash = new SortedDictionary<int, byte>();
            // Each record holds Image(a, size), so every byte is its own address mod 251, and
            // flash keeps the expected byte for each address.
            Action<int, int, int> data = (addr, size, records) =>
            {
                for (int a = addr; a < addr + size * records; a += size)
                {
                    lines.Add(Record(a, 0, Image(a, size)));
                    for (int i = 0; i < size; i++)
                        flash[a + i] = Image(a, size)[i];
                }
            };
            // Frame 1: 60 records and an 8-byte one; frame 2 from the jump to 0x2000: 64 records;
            // frame 3 begins with a start address record, then 10 records from 0x3000.
            data(0x1000, 16, 60);
            data(0x13C0, 8, 1);
            data(0x2000, 16, 64);
            // A type 05 record carries a start address and no data, so it adds nothing to flash.
            lines.Add(Record(0, 5, Kit.Be(0x2000, 4)));
            data(0x3000, 16, 10);
            lines.Add(":00000001FF");

            using (var board = new StubBoard(false))
            using (MainForm fm = Kit.Window())
            {
                Kit.Connect(fm, false);
                Start(fm, lines.ToArray());
                Assert.True(Kit.Pump(() => fm.btn_updata.Enabled, 20));

                Assert.Contains(Kit.Text("upgrade_completed"), fm.text_updata.Text);
                byte none;
                // The image spans 0x1000 up to 0x30A0, the end of the ten records at 0x3000.
                // Addresses no record wrote, 0x13C8 to 0x1FFF and 0x2400 to 0x2FFF, must read
                // 0xFF.
                Assert.Equal(Enumerable.Range(0x1000, 0x30A0 - 0x1000).Select(a => flash.TryGetValue(a, out none) ? none : (byte)0xFF),
                    File.ReadAllBytes(board.ImagePath));
            }
        }

        [Fact]
        public void An_ack_for_another_address_sends_nothing_and_the_right_one_the_next_frame()
        {
            using (var board = new Board())
            using (MainForm fm = Kit.Window())
            {
                StartWriting(fm);
                Assert.Equal(0x63, wifi_udp.udp_ota_state);

                // An ack naming address 0x2000 does not match the frame sent for 0x1000. After a
                // further wait, the board still has only the two earlier requests.
                Reply(fm, 0x00, 0x63, 0, 0, 0x20, 0x00);
                Assert.True(Kit.Pump(() => board.Got.Count >= 2));
                Kit.Pump(() => false, 0.2);
                Assert.Equal(new[] { 0x62, 0x63 }, board.Codes);

                // The matching ack moves on. Three records fit in one frame, so the next request
                // is the 0x65 end frame.
                Reply(fm, 0x00, 0x63, 0, 0, 0x10, 0x00);
                Assert.True(Kit.Pump(() => board.Got.Count == 3));
                Assert.Equal(0x65, board.Codes.Last());
            }
        }

        [Fact]
        public void Upgrade_gives_up_on_a_write_failure_and_after_30_ticks_without_an_answer()
        {
            using (MainForm fm = Kit.Window())
            {
                StartWriting(fm);
                // A 0x64 reply ends the upgrade at once, shows the failure text, and makes both
                // buttons usable again.
                Reply(fm, 0x00, 0x64, 0, 0);
                Assert.Contains(Kit.Text("failed_to_import_new_program"), fm.text_updata.Text);
                Assert.False(wifi_udp.udp_ota_start);
                Assert.True(fm.open_hex.Enabled && fm.btn_updata.Enabled);

                Start(fm, Hex(3));
                // Thirty ticks without any reply leave the upgrade running; the thirty-first gives
                // up with the timeout text.
                for (int tick = 1; tick <= 30; tick++)
                    wifi_udp.UDP_OTA_Task(fm);
                Assert.True(wifi_udp.udp_ota_start);
                wifi_udp.UDP_OTA_Task(fm);
                Assert.False(wifi_udp.udp_ota_start);
                Assert.Contains(Kit.Text("Communication_timeout"), fm.text_updata.Text);
                Assert.True(fm.open_hex.Enabled && fm.btn_updata.Enabled);
            }
        }
    }
}
