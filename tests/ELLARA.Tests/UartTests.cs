using System.Drawing;
using System.Linq;
using QUAROTEC;
using Xunit;

namespace ELLARA.Tests
{
    public class UartTests
    {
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
        public void A_status_frame_read_from_the_port_shows_its_values()
        {
            using (MainForm fm = Kit.Window())
            {
                // 32 cells, 4 temperatures and 128 extra bytes: 262 bytes.
                Read(fm, Frame(0x05, Kit.Status(32, 4, 128)));

                Assert.Equal(Kit.Text("Communication_Status", "normal"), fm.StripStatus2.Text);
                Assert.Equal(new[] { "-5200", "52.83", "98000", "63700", "65", "3331", "32", "28", "0201", "0020", "0013" },
                    new[] { fm.CCurrent.Text, fm.SumV.Text, fm.CCapacity.Text, fm.RemainCapacity.Text, fm.RTSOC.Text, fm.MAXV.Text,
                        fm.MAXNo.Text, fm.max_temp.Text, fm.alarm_byte.Text, fm.prt_byte.Text, fm.state_byte.Text });
                Assert.Equal("3300", fm.dataGridView.Rows[0].Cells[1].Value);
                Assert.Equal("28", fm.dataGridView.Rows[19].Cells[1].Value);
                Assert.Equal(Kit.Text("discharging"), fm.lab_STATE.Text);
                Assert.Equal(new[] { Color.Yellow, Color.Lime, Color.Red }, new[] { fm.UVA.BackColor, fm.OVA.BackColor, fm.DLTP.BackColor });
            }
        }

        [Fact]
        public void A_frame_split_across_two_reads_is_taken_whole()
        {
            using (MainForm fm = Kit.Window())
            {
                byte[] frame = Frame(0x05, Kit.Status(16, 4, 0));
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
                frame[frame.Length - 2] ^= 0xFF;
                Read(fm, frame);

                Assert.Equal(Kit.Text("Communication_Status", "verification_failed"), fm.StripStatus2.Text);
                Assert.Equal("", fm.CCurrent.Text);
            }
        }
    }
}
