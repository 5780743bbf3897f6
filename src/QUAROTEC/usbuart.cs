using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Resources;
using System.Threading;
using System.Windows.Forms;

namespace QUAROTEC
{
    /// <summary>
    /// The serial link to the board, the CRC that every frame carries and the sampling switch
    /// that the serial and WiFi links share.
    /// </summary>
    public class usbuart
    {
        static ResourceManager rmResource = new ResourceManager("ELLARA.Properties.Resources", typeof(ELLARA.Properties.Resources).Assembly);

        public static SerialPort uart_port = null;
        static Thread thrUart;
        static List<byte> uart_rx = new List<byte>();

        /// <summary>
        /// CRC-16/MODBUS over the first len bytes: start 0xFFFF, reflected polynomial 0xA001.
        /// Frames carry it low byte first.
        /// </summary>
        public static ushort cal_crc16(byte[] buf, int len)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= buf[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x0001) != 0)
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    else
                        crc = (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// Starts or stops sampling; starting writes a new header for the saved data and restarts
        /// the sample period count.
        /// </summary>
        public static void Uart_Sample(MainForm fm)
        {
            if (!MainForm.BTN_Sample)
            {
                Deal_Data.Init_Excel(fm);
                MainForm.BTN_Sample = true;
                fm.btn_samp.Text = rmResource.GetString("Stop_Sample_" + MultiLanguage.getCurrentLanguage());
                fm.TimeSet.Enabled = false;
                MainForm.samp_count = 0;
            }
            else
            {
                MainForm.BTN_Sample = false;
                fm.btn_samp.Text = rmResource.GetString("Start_Sample_" + MultiLanguage.getCurrentLanguage());
                fm.TimeSet.Enabled = true;
            }
        }

        /// <summary>
        /// Opens the port named in cbb_uart_port at the rate of cbb_uart_baud, or closes the open
        /// one. While it is open the WiFi and CAN links are locked.
        /// </summary>
        public static void Uart_Open(MainForm fm)
        {
            if (uart_port != null && uart_port.IsOpen)
            {
                fm.uart_timer.Stop();
                if (MainForm.BTN_Sample)
                {
                    Uart_Sample(fm);
                }
                uart_port.Close();
                fm.btn_uart_open.Text = rmResource.GetString("Open_Port_" + MultiLanguage.getCurrentLanguage());
                fm.StripStatus2.Text = rmResource.GetString("Port_Status_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("Already_close_" + MultiLanguage.getCurrentLanguage());
                fm.btn_search.Enabled = true;
                fm.btn_select.Enabled = true;
                fm.btn_StartCAN.Enabled = true;
                fm.btn_samp.Enabled = false;
                fm.TimeSet.Enabled = false;
                fm.btn_readsys.Enabled = false;
                return;
            }
            try
            {
                uart_port = new SerialPort(fm.cbb_uart_port.Text, Convert.ToInt32(fm.cbb_uart_baud.Text));
                uart_port.Open();
            }
            catch (Exception)
            {
                MessageBox.Show(rmResource.GetString("Serial_port_open_failed_" + MultiLanguage.getCurrentLanguage()) + "\r\n"
                                + rmResource.GetString("Serial_port_open_failed_check1_" + MultiLanguage.getCurrentLanguage()) + "\r\n"
                                + rmResource.GetString("Serial_port_open_failed_check2_" + MultiLanguage.getCurrentLanguage()) + "\r\n"
                                + rmResource.GetString("Serial_port_open_failed_check3_" + MultiLanguage.getCurrentLanguage()) + "\r\n"
                                + rmResource.GetString("Serial_port_open_failed_check4_" + MultiLanguage.getCurrentLanguage()));
                return;
            }
            uart_rx.Clear();
            // Mono raises no DataReceived event, so a background thread reads the port.
            thrUart = new Thread(new ParameterizedThreadStart(Uart_Receive));
            thrUart.IsBackground = true;
            thrUart.Start(fm);
            fm.btn_uart_open.Text = rmResource.GetString("Close_Port_" + MultiLanguage.getCurrentLanguage());
            fm.StripStatus2.Text = rmResource.GetString("Port_Status_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("Already_open_" + MultiLanguage.getCurrentLanguage());
            fm.btn_search.Enabled = false;
            fm.btn_select.Enabled = false;
            fm.btn_StartCAN.Enabled = false;
            fm.btn_samp.Enabled = true;
            fm.TimeSet.Enabled = true;
            fm.btn_readsys.Enabled = true;
            fm.uart_timer.Start();
        }

        static void Uart_Receive(object form)
        {
            MainForm fm = (MainForm)form;
            SerialPort port = uart_port;
            byte[] buf = new byte[1024];
            while (true)
            {
                int n;
                try
                {
                    n = port.Read(buf, 0, buf.Length);
                }
                catch (Exception)
                {
                    return;
                }
                byte[] data = new byte[n];
                Array.Copy(buf, data, n);
                fm.BeginInvoke((MethodInvoker)delegate { Uart_Gather(fm, data, n); });
            }
        }

        /// <summary>
        /// Adds received bytes and hands each whole frame (4-byte head whose bytes 2..3 give the
        /// data length, the data, 2 CRC bytes) to Deal_Data.BMS_Data_Analysis.
        /// </summary>
        public static void Uart_Gather(MainForm fm, byte[] data, int len)
        {
            for (int i = 0; i < len; i++)
            {
                uart_rx.Add(data[i]);
            }
            while (uart_rx.Count >= 4)
            {
                int frame_len = 4 + ((uart_rx[2] << 8) | uart_rx[3]) + 2;
                if (uart_rx.Count < frame_len)
                {
                    break;
                }
                byte[] frame = uart_rx.GetRange(0, frame_len).ToArray();
                uart_rx.RemoveRange(0, frame_len);
                Deal_Data.BMS_Data_Analysis(fm, frame_len, frame);
            }
        }

        /// <summary>
        /// Sends one request: command, 0x00, data length (high, low), data, CRC16 low then high,
        /// and arms the reply timeout.
        /// </summary>
        public static void Uart_Send(byte command, byte[] data, int len)
        {
            byte[] frame = new byte[len + 6];
            frame[0] = command;
            frame[1] = 0x00;
            frame[2] = (byte)(len >> 8);
            frame[3] = (byte)len;
            Array.Copy(data, 0, frame, 4, len);
            ushort crc = cal_crc16(frame, len + 4);
            frame[len + 4] = (byte)crc;
            frame[len + 5] = (byte)(crc >> 8);
            uart_port.Write(frame, 0, frame.Length);
            MainForm.timout_state = true;
            MainForm.com_timout = 5;
            MainForm.timout_count = 0;
        }

        /// <summary>
        /// Runs on each 100 ms tick while the port is open: a pending system-info read goes first,
        /// then the periodic sample every TimeSet milliseconds.
        /// </summary>
        public static void Uart_Timer_Task(MainForm fm)
        {
            if (uart_port == null || !uart_port.IsOpen)
            {
                return;
            }
            if (MainForm.BTN_ReadSYS && MainForm.samp_count >= MainForm.samp_timout)
            {
                MainForm.BTN_ReadSYS = false;
                Uart_Send(0x17, new byte[0], 0);
                MainForm.samp_timout = Convert.ToInt32(fm.TimeSet.Text) / 100;
                MainForm.samp_count = 0;
            }
            else if (MainForm.BTN_Sample && MainForm.samp_count >= MainForm.samp_timout)
            {
                Uart_Send(0x05, new byte[0], 0);
                MainForm.samp_timout = Convert.ToInt32(fm.TimeSet.Text) / 100;
                MainForm.samp_count = 0;
            }
            MainForm.samp_count++;
            if (MainForm.samp_count > 200)
            {
                MainForm.samp_count = 0;
            }
        }
    }
}
