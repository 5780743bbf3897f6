/*
 * Tests the CAN side of the program: starting the link from the window and polling the packs until
 * the grid fills, and feeding single frames straight to usbcan.can_data_deal to see where they
 * land in usbcan.CAN_BMS. Each test starts from Kit.Reset's static state. Dispose puts back a
 * fresh 15-pack array so no decoded frame carries into the next test.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using QUAROTEC;
using Xunit;

namespace ELLARA.Tests
{
    public class CanTests : IDisposable
    {
        public CanTests()
        {
            Kit.Reset();
        }

        public void Dispose()
        {
            usbcan.CAN_BMS = new CAN_INFO[15];
        }

        /// <summary>
        /// Each cell is cast straight to string, so an empty cell comes back as null.
        /// </summary>
        static string[] Column(MainForm fm, int column)
        {
            return fm.dataGridView.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[column].Value).ToArray();
        }

        /// <summary>The adapter's stand-in answers with stubs/ControlCAN/frames.txt (test.sh names it).</summary>
        [Fact]
        public void Start_CAN_polls_the_packs_and_the_grid_shows_those_named_BMS_A001()
        {
            using (MainForm fm = Kit.Window())
            {
                // Start is pressed inside Kit.Answering so that any message box it raises is
                // closed and its text kept in Kit.Boxes, which the next assertion prints if the
                // link did not open.
                Kit.Answering(() => Kit.Press(fm.btn_StartCAN));
                try
                {
                    Assert.True(MainForm.CAN_Open, string.Join(" ", Kit.Boxes));
                    Assert.False(fm.comboBox_Baud.Enabled || fm.comboBox_devtype.Enabled);
                    // The 100th tick asks the packs (0x305); the next reads their frames; the 200th shows them.
                    for (int tick = 1; tick <= 200; tick++)
                        usbcan.VCI_CAN_Task(fm);

                    Assert.Equal(new[] { "55.2V", "50A", "100A", "43.2V", "85%", "98%", "85%", "51.2V", "5.2A", "25.3℃",
                        "0", "0", "0", "0", "0", "0", "0", "0", "BMS-A001", "130", "102", "ELLA-BATTERY-48V" }, Column(fm, 1));
                    Assert.Equal(new[] { "55.2V", "50A", "100A", "43.2V", "62%", "95%", "62%", "50.04V", "-10A", "28.7℃",
                        "0", "0", "0", "0", "4", "0", "0", "0", "BMS-A001", "130", "102", "ELLA-BATTERY-48V" }, Column(fm, 3));
                    Assert.All(Column(fm, 4), Assert.Null);

                    Kit.Press(fm.btn_StartCAN);
                    Assert.False(MainForm.CAN_Open);
                    Assert.True(fm.comboBox_Baud.Enabled && fm.comboBox_devtype.Enabled);
                }
                finally
                {
                    if (MainForm.CAN_Open)
                        usbcan.usbcan_start(fm);
                }
            }
        }

        [Fact]
        public void The_pack_number_comes_from_the_ID_and_15_or_more_is_dropped()
        {
            byte[] data = { 0x8C, 0x13, 0x9C, 0xFF, 0x1F, 0x01, 0, 0 };
            usbcan.can_data_deal(0x356, data, 8);
            usbcan.can_data_deal(0x7E6, data, 8);
            usbcan.can_data_deal(0x7F6, data, 8);

            // Only entries 0 and 14 get the decoded current of -100. 0x7F6 would be pack 15, past
            // the 15-entry array, and it changes no entry and throws nothing.
            Assert.Equal(Enumerable.Range(0, 15).Select(i => i == 0 || i == 14 ? (short)-100 : (short)0), usbcan.CAN_BMS.Select(p => p.Current));
        }

        [Fact]
        public void Name2_is_made_of_two_frames_and_starts_again_with_the_first()
        {
            // Two rounds of the pair must still give the 16-character name, not 32, so the 0x370
            // frame begins the name anew instead of appending to it.
            for (int i = 0; i < 2; i++)
            {
                usbcan.can_data_deal(0x370, Encoding.ASCII.GetBytes("ELLA-BAT"), 8);
                usbcan.can_data_deal(0x371, Encoding.ASCII.GetBytes("TERY-48V"), 8);
            }
            Assert.Equal("ELLA-BATTERY-48V", usbcan.CAN_BMS[0].name2);
        }
    }
}
