/*
 * Checks the main window's serial-port path. A port that cannot be opened raises an error box. A
 * stub board's port is opened, sampled, has its system info read, and is closed. Frames are then
 * fed straight into usbuart.Uart_Gather to check reassembly and CRC checking. Frame builds a
 * command frame with Kit.WithCrc, and Read hands a byte chunk and its length to Uart_Gather.
 */
using System.Drawing;
using System.Linq;
using QUAROTEC;
using Xunit;

namespace ELLARA.Tests
{
    public class UartTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Kit.Reset runs before each one and no
        /// test sees another test's leftover state.
        /// </summary>
        public UartTests()
        {
            Kit.Reset();
        }

        /// <summary>A serial frame: command, 0x00, data length, data, CRC.</summary>
        static byte[] Frame(byte command, byte[] data)
        {
            return Kit.WithCrc(new byte[] { command, 0x00 }.Concat(Kit.Be(data.Length, 2)).Concat(data));
        }

        static void Read(MainForm fm, byte[] bytes)
        {
            usbuart.Uart_Gather(fm, bytes, bytes.Length);
        }

        [Fact]
        public void The_serial_port_samples_reads_the_info_and_closes_and_a_missing_port_is_told()
        {
            // Save data is deleted before the test and again in finally, so a file written during
            // sampling neither affects this test nor outlives it.
            Kit.DeleteSaveData();
            try
            {
                using (var board = new StubBoard(true))
                using (MainForm fm = Kit.Window())
                {
                    // A port name with ".none" appended cannot be opened. Kit.Answering answers
                    // the error box so the click returns, and Single proves that exactly one box
                    // appeared.
                    fm.cbb_uart_port.Text = board.HostPort + ".none";
                    Kit.Answering(() => Kit.Press(fm.btn_uart_open));
                    Assert.StartsWith(Kit.Text("Serial_port_open_failed"), Kit.Boxes.Single());

                    fm.cbb_uart_port.Text = board.HostPort;
                    Kit.Press(fm.btn_uart_open);
                    Kit.Press(fm.btn_samp);
                    // Sampling and reading finish later, so the test pumps the message loop until
                    // the current field fills, then until the read-info box arrives as the second
                    // box.
                    Assert.True(Kit.Pump(() => fm.CCurrent.Text != ""));
                    Kit.Press(fm.btn_readsys);
                    Assert.True(Kit.Pump(() => Kit.Boxes.Count == 2));

                    Assert.Equal(Kit.Text("Read_information", "successful"), Kit.Boxes[1]);
                    Assert.Equal(new[] { "-5200", "52.83", "98000", "63700", "65", "3322", "14", "27", "0201", "0020", "0013", "102030405" },
                        new[] { fm.CCurrent.Text, fm.SumV.Text, fm.CCapacity.Text, fm.RemainCapacity.Text, fm.RTSOC.Text, fm.MAXV.Text,
                            fm.MAXNo.Text, fm.max_temp.Text, fm.alarm_byte.Text, fm.prt_byte.Text, fm.state_byte.Text, fm.soft_ver.Text });
                    Assert.Equal(Kit.Text("discharging"), fm.lab_STATE.Text);
                    Assert.Equal(new object[] { "3301", "3300", "25" },
                        new[] { fm.dataGridView.Rows[0].Cells[1].Value, fm.dataGridView.Rows[15].Cells[1].Value, fm.dataGridView.Rows[16].Cells[1].Value });
                    Assert.Equal(new[] { Color.Yellow, Color.Lime, Color.Red }, new[] { fm.UVA.BackColor, fm.OVA.BackColor, fm.DLTP.BackColor });

                    // Pressing the open button again while the port is open closes it.
                    Kit.Press(fm.btn_uart_open);
                    Assert.Equal(Kit.Text("Port_Status", "Already_close"), fm.StripStatus2.Text);
                }
            }
            finally
            {
                Kit.DeleteSaveData();
            }
        }

        [Fact]
        public void A_frame_split_across_two_reads_is_taken_whole()
        {
            using (MainForm fm = Kit.Window())
            {
                byte[] frame = Frame(0x05, Kit.Status(16, 4, 0));
                // The first 10 bytes hold no whole frame, so nothing is shown yet. The rest
                // completes the frame, and the gathered bytes are parsed as one frame.
                Read(fm, frame.Take(10).ToArray());
                Assert.Equal("", fm.CCurrent.Text);
                Read(fm, frame.Skip(10).ToArray());
                Assert.Equal("-5200", fm.CCurrent.Text);
            }
        }

        [Fact]
        public void A_frame_with_a_wrong_CRC_shows_verification_failed()
        {
            using (MainForm fm = Kit.Window())
            {
                byte[] frame = Frame(0x05, Kit.Status(16, 4, 0));
                // Inverting every bit of the second-to-last byte breaks the check, so the status
                // strip reports the failure and the current field stays empty.
                frame[frame.Length - 2] ^= 0xFF;
                Read(fm, frame);

                Assert.Equal(Kit.Text("Communication_Status", "verification_failed"), fm.StripStatus2.Text);
                Assert.Equal("", fm.CCurrent.Text);
            }
        }
    }
}
