using System.Windows.Forms;
using QUAROTEC;
using Xunit;

// The program keeps its state in static fields and one window at a time, so tests run one by one.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELLARA.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void Start_fills_the_connection_boxes()
        {
            using (MainForm fm = new MainForm())
            {
                fm.Show();
                Application.DoEvents();

                Assert.Equal("VCI_USBCAN2(II+)", fm.comboBox_devtype.Text);
                Assert.Equal("500K", fm.comboBox_Baud.Text);
                Assert.Equal(Device.VCI_USBCAN2, usbcan.m_arrdevtype[fm.comboBox_devtype.SelectedIndex]);
                Assert.Equal("Start CAN", fm.btn_StartCAN.Text);
                Assert.Equal("1", fm.cbb_bms_addr.Text);
                Assert.Equal(22, fm.dataGridView.Rows.Count);
                Assert.Equal(9, fm.dataGridView.Columns.Count);
            }
        }
    }
}
