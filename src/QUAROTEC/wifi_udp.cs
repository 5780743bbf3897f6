/*
 * Talks to battery boards over UDP. A broadcast search collects the boards that reply into a list.
 * A chosen board is then sent framed commands, and its replies are decoded and shown on the main
 * form. Wifi_Send_BMS_Func builds each payload, and udp_client wraps it in a header of target
 * type, IP and serial plus a CRC16 and sends it to port 5555. Datagrams handed to udp_server_deal
 * are checked, parsed the same way and passed to Wifi_Data_Process, which dispatches on the 16-bit
 * command code. wifi_timer_task runs once per udp_timer tick and does one of three things: steps
 * the firmware-update state machine, sends a search broadcast, or sends one pending button
 * request; all of these share the static fields below.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Threading;
using System.Resources;

namespace QUAROTEC
{
    /// <summary>
    /// A board found by the search: the name, IP address and serial of its reply.
    /// </summary>
    public struct EQU_INFO
    {
        /// <summary>
        /// Taken from the reply's length-prefixed type field, at most 16 ASCII characters.
        /// </summary>
        public string equ_name;
        /// <summary>
        /// Dotted IPv4 text rebuilt from the reply's four address bytes; udp_server_deal uses it as
        /// the key that keeps boards from being listed twice.
        /// </summary>
        public string equ_ip;
        /// <summary>
        /// Sixteen ASCII characters copied from the reply's fixed-size serial field.
        /// </summary>
        public string equ_sn;
    }

    /// <summary>
    /// Every member is static, so there is one shared connection state per process, and the
    /// MainForm is passed in wherever controls are read or changed.
    /// </summary>
    public class wifi_udp
    {
        public const int Service_Port = 8888;
        /// <summary>
        /// Destination port of every datagram udp_client sends, whether it is a search broadcast or
        /// a request to one board.
        /// </summary>
        public const int Client_Port = 5555;
        /// <summary>
        /// Set by refresh_local_ip to the last IPv4 address listed in the host's DNS entry.
        /// </summary>
        public static string Local_IP;
        /// <summary>
        /// Local_IP with its last octet replaced by 255; the search broadcasts are sent here.
        /// </summary>
        static string Broadcast_IP;
        static Thread thrRecv;

        /// <summary>
        /// Capacity of wifi_equ; once this many boards are listed, udp_server_deal ignores further
        /// new ones.
        /// </summary>
        public const byte max_equ_num = 64;

        public static EQU_INFO current_equ = new EQU_INFO();
        /// <summary>
        /// Boards found by searching, filled from index 0 up to udp_equ_num - 1.
        /// </summary>
        public static EQU_INFO[] wifi_equ = new EQU_INFO[max_equ_num];

        /// <summary>
        /// Number of valid entries in wifi_equ, which is also the index of the next free slot.
        /// </summary>
        public static byte udp_equ_num = 0;
        /// <summary>
        /// Counts timer ticks spent in the current state of UDP_OTA_Task; every state limit used
        /// there is far below the byte maximum of 255.
        /// </summary>
        public static byte udp_client_timout = 0;
        /// <summary>
        /// Broadcasts sent so far in the current search; wifi_timer_task stops searching once it
        /// passes 10.
        /// </summary>
        public static byte search_count = 0;

        /// <summary>
        /// Command codes, sent as the first two bytes of a payload in big-endian order;
        /// Wifi_Data_Process treats a reply carrying the same code as success.
        /// </summary>
        public const ushort udp_search_equ = 3;       //获取设备信息
        public const ushort udp_read_bms = 5;         //请求读取电池信息
        public const ushort udp_cal_voltage = 16;     //校准电压
        public const ushort udp_cal_current = 17;     //校准电流
        public const ushort udp_set_baudrate = 18;    //设置波特率
        public const ushort udp_set_number = 19;      //设置设备号
        public const ushort udp_set_ratedcap = 20;    //设置额定容量
        public const ushort udp_set_xlmk = 21;        //设置限流门开关
        public const ushort udp_set_inv_type = 22;    //设置逆变器通信协议
        public const ushort udp_read_sysinf = 23;     //读取系统信息
        public const ushort udp_set_master = 24;      //设置主从机
        public const ushort udp_set_token = 25;       //设置连接密到
        public const ushort udp_power_on = 26;        //开机
        public const ushort udp_power_down = 27;      //关机
        public const ushort udp_set_display_type = 28;//设置外屏类型
        public const ushort udp_set_remain_cap = 29; //设置剩余容量

        public const ushort udp_set_inv_485_type = 30;//设置逆变器通信协议
        public const ushort udp_set_inv_param = 31;   //设置逆变器参数

        /// <summary>
        /// Failure replies, each the matching command code plus 0x80: 16 + 0x80 = 0x90 for voltage
        /// calibration, 29 + 0x80 = 0x9D for remaining capacity.
        /// </summary>
        public const ushort udp_calv_error = 0x90;    //电压校准失败
        public const ushort udp_calc_error = 0x91;    //电流校准失败
        public const ushort udp_setbad_error =0x92;   //设置波特率失败
        public const ushort udp_setcap_error = 0x94;   //设置额定容量失败
        public const ushort udp_setrcap_error = 0x9d; //设置剩余容量失败

        /// <summary>
        /// While true, wifi_timer_task hands every tick to UDP_OTA_Task and skips search and button
        /// requests.
        /// </summary>
        public static bool udp_ota_start = false;
        /// <summary>
        /// Current step of UDP_OTA_Task, holding one of the OTA codes below; udp_ota_null means no
        /// step is active.
        /// </summary>
        public static ushort udp_ota_state = 0;
        public const ushort udp_ota_null = 0;
        /// <summary>
        /// These values serve both as command codes on the wire and as the states stored in
        /// udp_ota_state.
        /// </summary>
        public const ushort udp_entry_ota = 0x60;     //进入OTA
        public const ushort udp_ota_mode = 0x61;      //OTA模式
        public const ushort udp_erase_flash = 0x62;   //擦除app1
        public const ushort udp_flash_write = 0x63;   //app1烧写
        public const ushort udp_ota_error = 0x64;     //OTA发生错误
        public const ushort udp_ota_complete = 0x65;  //OTA烧录完成
        public const ushort udp_start_newapp = 0x66;  //重启启动新APP


        /// <summary>
        /// Wifi_Send_BMS_Func can send these motor and limit commands, but Wifi_Data_Process has no
        /// case for them, so a reply only clears the timeout flag and updates the status text.
        /// </summary>
        public const ushort udp_set_pwm = 0xaa;       //设置电机速度
        public const ushort udp_cycle_data = 0xbb; //循环次数信息

        public const ushort udp_ledc_offset = 0xC0; //云台限位调节.
        public const ushort udp_ledc_max_left = 0xc1; //云台限位调节.
        public const ushort udp_ledc_max_right = 0xc2; //云台限位调节.

        /// <summary>
        /// Localised strings are looked up by a key plus the suffix returned by
        /// MultiLanguage.getCurrentLanguage().
        /// </summary>
        static ResourceManager rmResource = new ResourceManager("ELLARA.Properties.Resources", typeof(ELLARA.Properties.Resources).Assembly); // 直接创建
        #region udp_server
        /// <summary>
        /// Returns the last IPv4 address among the host's DNS addresses, because the loop
        /// overwrites ip on every match instead of stopping at the first. If the lookup throws, it
        /// shows a message box and returns an empty string; with no IPv4 address it also returns
        /// empty.
        /// </summary>
        public static string GetLocalIp()
        {
            string ip = string.Empty;
            try
            {
                IPAddress[] ips = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
                for (int i = 0; i < ips.Length; i++)
                {
                    // Compares the family by its name; InterNetwork is the AddressFamily name for
                    // IPv4.
                    if (ips[i].AddressFamily.ToString() == "InterNetwork")
                    {
                        ip = ips[i].ToString();
                    }
                }
            }
            catch 
            {
                MessageBox.Show("get ip error");
            }
            return ip;
        }

        /// <summary>
        /// StopReceive closes this socket; nothing in this class assigns it.
        /// </summary>
        public static UdpClient receiveUdpClient = null;
        /// <summary>
        /// Keeps StartReceive and StopReceive from acting twice, and wifi_timer_task does nothing
        /// while it is false.
        /// </summary>
        public static bool IsUdpcRecvStart = false;
        /// <summary>
        /// Local_IP as four bytes, filled by refresh_local_ip.
        /// </summary>
        public static byte[] local_udp_ip = new byte[4];

        public static void refresh_local_ip(MainForm fm)
        {
            Local_IP = wifi_udp.GetLocalIp();
            fm.lab_udp_ip.Text = Local_IP;
            string[] sArray = Local_IP.Split('.');
            local_udp_ip[0] = byte.Parse(sArray[0]);
            local_udp_ip[1] = byte.Parse(sArray[1]);
            local_udp_ip[2] = byte.Parse(sArray[2]);
            local_udp_ip[3] = byte.Parse(sArray[3]);
            sArray[3] = "255";
            Broadcast_IP = sArray[0] + "." + sArray[1] + "." + sArray[2] + "." + sArray[3];
            Console.WriteLine(Broadcast_IP);
        }

        /// <summary>
        /// 开始UDP监听
        /// </summary>
        public static void StartReceive(MainForm fm)
        {
            // Does nothing if already listening. Otherwise the local and broadcast addresses are
            // refreshed before the receive thread starts, so later search broadcasts target the
            // current network.
            if (!IsUdpcRecvStart)
            {
                refresh_local_ip(fm);
                // The receive loop is the form's ReceiveMessage, run on this new thread.
                thrRecv = new Thread(new ParameterizedThreadStart(fm.ReceiveMessage));
                // Marked as a background thread, so it does not keep the process alive once the
                // foreground threads end.
                thrRecv.IsBackground = true;
                thrRecv.Start();
                IsUdpcRecvStart = true;
                Console.WriteLine(rmResource.GetString("UDP_listener_started_successfully_" + MultiLanguage.getCurrentLanguage()));
            }
        }

        //停止UDP监听
        public static void StopReceive()
        {
            // Only acts while listening: it aborts the receive thread, closes the socket and
            // clears the flag, so StartReceive can later start a fresh thread.
            if (IsUdpcRecvStart)
            {
                thrRecv.Abort();
                receiveUdpClient.Close();
                IsUdpcRecvStart = false;
                Console.WriteLine(rmResource.GetString("UDP_listener_stopped_successfully_" + MultiLanguage.getCurrentLanguage()));
            }
        }

        /// <summary>
        /// Starts a device search. It makes sure the listener runs, resets search_count, disables
        /// the search button and starts udp_timer at 100 ms. Search_EQU then makes wifi_timer_task
        /// send one broadcast per tick.
        /// </summary>
        public static void click_udp_monitor(MainForm fm)
        {
            StartReceive(fm);
            fm.btn_search.Text = rmResource.GetString("In_search_device_" + MultiLanguage.getCurrentLanguage());
            // Reset so every new search gets its full run of eleven broadcasts.
            search_count = 0;
            fm.btn_search.Enabled = false;
            fm.udp_timer.Enabled = true;
            // 100 ms is the tick that the search count and the OTA and sampling waits are counted
            // in.
            fm.udp_timer.Interval = 100;
            fm.udp_timer.Start();
            MainForm.Search_EQU = true;
        }
        #endregion
        /// <summary>
        /// Identity written into the header of search broadcasts, in place of a board's type and
        /// serial.
        /// </summary>
        public static string host_type = "IPC";
        public static string host_sn = "8888666622221111";

        /// <summary>
        /// Header fields udp_client writes into every frame. wifi_timer_task overwrites them with
        /// the host identity and Broadcast_IP while searching, and click_udp_connect sets them from
        /// the form's text boxes.
        /// </summary>
        public static string target_type = "";
        public static string target_sn = "";
        public static string target_ip = "";

        #region 进行设备选择连接
        /// <summary>
        /// Toggles the connection by Connect_EQU. Connecting copies the selected board's type, IP
        /// and serial into the target fields, enables the command controls, disables serial, CAN
        /// and search, and starts udp_timer at 100 ms. Disconnecting reverses the controls and
        /// stops the timer.
        /// </summary>
        public static void click_udp_connect(MainForm fm)
        {
            if (!MainForm.Connect_EQU)
            {
                target_type = fm.txt_equtype.Text;
                target_ip = fm.txt_equip.Text;
                target_sn = fm.txt_equsn.Text;

                fm.btn_select.Text = rmResource.GetString("Disconnect_" + MultiLanguage.getCurrentLanguage());
                fm.TimeSet.Enabled = true;
                fm.btn_samp.Enabled = true;
                fm.btn_setname.Enabled = true;
                fm.btn_readsys.Enabled = true;
                fm.btn_volt.Enabled = true;
                fm.btn_current.Enabled = true;
                fm.btn_xlmk.Enabled = true;
                fm.open_hex.Enabled = true;
                fm.btn_uart_open.Enabled = false;
                fm.btn_StartCAN.Enabled = false;
                fm.btn_search.Enabled = false;

                fm.udp_timer.Enabled = true;
                fm.udp_timer.Interval = 100;
                fm.udp_timer.Start();
                MainForm.Connect_EQU = true;

                // Waits one second on the calling thread before starting sampling.
                System.Threading.Thread.Sleep(1000);
                // Starts sampling through usbuart.Uart_Sample only when BTN_Sample is not already
                // set.
                if (!MainForm.BTN_Sample)
                {
                    usbuart.Uart_Sample(fm);
                }
            }
            else
            {
                // Disconnecting also disables btn_setcap, btn_setsn and btn_set_rcap, which the
                // connect branch does not touch.
                fm.btn_select.Text = rmResource.GetString("Connect_" + MultiLanguage.getCurrentLanguage());
                fm.btn_search.Enabled = true;
                fm.btn_uart_open.Enabled = true;
                fm.btn_StartCAN.Enabled = true;
                fm.TimeSet.Enabled = false;
                fm.btn_samp.Enabled = false;
                fm.btn_setcap.Enabled = false;
                fm.btn_setsn.Enabled = false;
                fm.btn_set_rcap.Enabled = false;
                fm.btn_setname.Enabled = false;
                fm.btn_readsys.Enabled = false;
                fm.btn_volt.Enabled = false;
                fm.btn_current.Enabled = false;
                fm.btn_xlmk.Enabled = false;
                fm.open_hex.Enabled = false;

                fm.udp_timer.Stop();
                fm.udp_timer.Enabled = false;

                MainForm.Connect_EQU = false;

            }
        }
        #endregion
        #region udp client
        /// <summary>
        /// Wraps a payload in the board frame and sends it to dest_ip on Client_Port. The frame is:
        /// one byte n (at most 16), n bytes of target_type, four bytes of target_ip, the serial
        /// padded with 'H' to 16 bytes, the payload length as two big-endian bytes, the payload,
        /// then the CRC16 low byte first. For example, the 6-byte search payload with target_type
        /// "IPC" gives 1 + 3 + 4 + 16 + 2 + 6 = 32 bytes, plus 2 CRC bytes, so 34 bytes are sent.
        /// </summary>
        public static void udp_client(string dest_ip, UInt32 tx_len, byte[] tx_buf)
        {
            // With a 16-byte type and a 16-byte serial, the header and CRC take 41 bytes of this
            // buffer, leaving 1410 bytes for the payload.
            byte[] txd_buf = new byte[1451];
            int i, j, k;
            ushort crc;

            i = 0;

            // A type longer than 16 characters is cut to 16, and each character is cast to a byte,
            // keeping only its low 8 bits.
            j = target_type.Length;
            if (j > 16)
                j = 16;
            // The length byte tells the receiver where the IP bytes start.
            txd_buf[i++] = (byte)j;
            for (k = 0; k < j; k++)
            {
                txd_buf[i++] = (byte)target_type[k];
            }

            // The header carries target_ip while the datagram goes to dest_ip; every caller in
            // this class passes target_ip for both.
            string[] sArray = target_ip.Split('.');
            txd_buf[i++] = byte.Parse(sArray[0]);
            txd_buf[i++] = byte.Parse(sArray[1]);
            txd_buf[i++] = byte.Parse(sArray[2]);
            txd_buf[i++] = byte.Parse(sArray[3]);

            // Shorter serials are padded with 'H' up to 16 bytes, so a 12-character serial gets
            // four 'H' bytes.
            for (k = 0; k < target_sn.Length; k++)
            {
                txd_buf[i++] = (byte)target_sn[k];
            }
            for (k = target_sn.Length; k < 16; k++)
            {
                txd_buf[i++] = (byte)'H';
            }

            // The payload length goes high byte first, so tx_len 6 is written as 0x00 0x06.
            txd_buf[i++] = (byte)((tx_len >> 8) & 0xff);
            txd_buf[i++] = (byte)(tx_len & 0xff);

            // Copies tx_len bytes from tx_buf, so the caller's buffer must hold at least that
            // many.
            for (k = 0; k < tx_len; k++)
            {
                txd_buf[i++] = tx_buf[k];
            }
            // The CRC16 covers everything from the type length byte through the payload and is
            // stored low byte first, the order udp_server_deal reads it back in.
            crc = usbuart.cal_crc16(txd_buf, i);
            txd_buf[i++] = (byte)(crc & 0xff);
            txd_buf[i++] = (byte)(crc >> 8);

            // Console dump of the whole frame as comma-separated decimal bytes, prefixed with its
            // length.
            string Tx_Data = "";
            for (k = 0; k < i; k++)
            {
                Tx_Data = Tx_Data + txd_buf[k].ToString() + ",";
            }
            Console.WriteLine($"{i}[{Tx_Data}]");

            // A new UdpClient is made for each frame. Send errors are swallowed, so a failed send
            // only shows up as a missing reply.
            using (UdpClient to_udp_client = new UdpClient())
            {
                IPEndPoint to_iep = new IPEndPoint(IPAddress.Parse(dest_ip), Client_Port);
                try
                {
                    to_udp_client.Send(txd_buf, i, to_iep);         
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Handles one received datagram. It checks the trailing CRC and parses the header in the
        /// layout udp_client builds. While a search is on, it records the sender in wifi_equ. For
        /// boards whose type is "BMS", it passes the extracted payload to Wifi_Data_Process. Short
        /// or truncated frames make it return with no effect.
        /// </summary>
        public static void udp_server_deal(MainForm fm,int rx_len, byte[] rx_buf)
        {
            // The frame needs at least the two CRC bytes, and rx_len must not exceed the buffer it
            // indexes.
            if (rx_buf == null || rx_len < 2 || rx_len > rx_buf.Length)
            {
                return;
            }
            // The trailer is the low byte at rx_len - 2 and the high byte at rx_len - 1, so bytes
            // 0x34 then 0x12 give 0x1234.
            ushort get_crc = rx_buf[rx_len - 1];
            get_crc = (ushort)((get_crc << 8) & 0xff00);
            get_crc |= rx_buf[rx_len-2];

            // The CRC covers everything before the two trailer bytes.
            if ((usbuart.cal_crc16(rx_buf, rx_len - 2) & 0xffff) == get_crc)
            {
                int j;
                string dev_name, dev_ip,dev_sn;
                UInt32 iip;
                byte[] data_buf = new byte[1451];

                int k = 0;
                // Index one past the last data byte; all parsing below stays before it.
                int data_end = rx_len - 2;

                if (data_end < 1)
                {
                    return;
                }
                j = rx_buf[k++];
                if (j > 16)
                {
                    j = 16;
                }
                // Rejects frames too short to hold the name, the 4 IP bytes and the 16-byte
                // serial, so the fixed-size reads below stay in bounds.
                if (k + j + 4 + 16 > data_end)
                {
                    return;
                }
                // The name bytes are decoded as ASCII.
                byte[] name_bytes = new byte[j];
                for (int i = 0; i < j; i++)
                {
                    name_bytes[i] = rx_buf[k++];
                }
                dev_name = Encoding.ASCII.GetString(name_bytes);   //转换成字符串，完成。
                Console.WriteLine(dev_name);

                iip = rx_buf[k++];
                iip = ((iip << 8) | rx_buf[k++]);
                iip = ((iip << 8) | rx_buf[k++]);
                iip = ((iip << 8) | rx_buf[k++]);
                dev_ip = ((iip >> 24) & 0xff).ToString()+"."+ ((iip >> 16) & 0xff).ToString() + "." + ((iip >> 8) & 0xff).ToString() + "." + ((iip >> 0) & 0xff).ToString();
                Console.WriteLine(dev_ip);

                byte[] sn_bytes = new byte[16];
                for (int i = 0; i < 16; i++)
                {
                    sn_bytes[i] = rx_buf[k++];
                }
                dev_sn = Encoding.ASCII.GetString(sn_bytes);   //转换成字符串，完成。
                Console.WriteLine(dev_sn);

                // While searching, each new board is appended to wifi_equ and to wifi_list,
                // numbered by the list's row count plus one.
                if (MainForm.Search_EQU)
                {
                    if (udp_equ_num == 0)
                    {
                        wifi_equ[udp_equ_num].equ_name = dev_name;
                        wifi_equ[udp_equ_num].equ_ip = dev_ip;
                        wifi_equ[udp_equ_num].equ_sn = dev_sn;
                        udp_equ_num++;
                        ListViewItem lvi = fm.wifi_list.Items.Add((fm.wifi_list.Items.Count + 1).ToString());
                        lvi.SubItems.Add(dev_name);
                        lvi.SubItems.Add(dev_ip);
                        lvi.SubItems.Add(dev_sn);
                    }
                    else
                    {
                        // Boards are matched by IP only, so a second reply from the same address
                        // is not added again even if its name or serial differ; once 64 entries
                        // exist, new boards are ignored.
                        bool equ_found = false;
                        for (int m = 0; m < udp_equ_num; m++)
                        {
                            if (dev_ip == wifi_equ[m].equ_ip)
                            {
                                equ_found = true;
                                break;
                            }
                        }
                        if (!equ_found && udp_equ_num < max_equ_num)
                        {
                            wifi_equ[udp_equ_num].equ_name = dev_name;
                            wifi_equ[udp_equ_num].equ_ip = dev_ip;
                            wifi_equ[udp_equ_num].equ_sn = dev_sn;
                            udp_equ_num++;

                            ListViewItem lvi = fm.wifi_list.Items.Add((fm.wifi_list.Items.Count + 1).ToString());
                            lvi.SubItems.Add(dev_name);
                            lvi.SubItems.Add(dev_ip);
                            lvi.SubItems.Add(dev_sn);
                        }
                    }
                }
                // Only boards reporting the type "BMS" have their payload decoded; for any other
                // type, handling ends after the header.
                if (dev_name == "BMS")
                {
                    if (k + 2 > data_end)
                    {
                        return;
                    }
                    // The payload length is two big-endian bytes; unless it is under 1050 and fits
                    // before the CRC, the payload is dropped without any message.
                    int rx_data_len = rx_buf[k++];
                    rx_data_len = ((rx_data_len<<8)|rx_buf[k++]);
                    if (rx_data_len < 1050 && k + rx_data_len <= data_end)
                    {
                        for (int i = 0; i < rx_data_len; i++)
                        {
                            data_buf[i] = rx_buf[k++];
                        }
                        // data_buf has 1451 bytes, so any accepted length under 1050 fits.
                        Wifi_Data_Process(fm,rx_data_len, data_buf);
                    }
                }
            }
            else
            {
                // A CRC mismatch is reported on the status bar with the communication-timeout
                // text.
                fm.StripStatus2.Text = rmResource.GetString("Port_Status_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("Communication_timeout_" + MultiLanguage.getCurrentLanguage());
            }
        }
        #endregion
        #region
        /// <summary>
        /// Dispatches a payload on its first two bytes, read big-endian as the command code. The
        /// decode calls are given offset 4, skipping the code and the two bytes after it. Any
        /// payload that reaches here clears MainForm.timout_state and marks communication as
        /// normal, even when its code matches no case.
        /// </summary>
        public static void Wifi_Data_Process(MainForm fm,int rx_len, byte[] rx_buf)
        {
            ushort instruct = rx_buf[0];
            instruct = (ushort)((instruct << 8) | rx_buf[1]);
            // Console dump of the payload as ASCII text, prefixed with its length.
            string Rx_Data = Encoding.ASCII.GetString(rx_buf, 0, rx_len);
            Console.WriteLine($"{rx_len}[{Rx_Data}]");

            // Clears the waiting-for-reply flag that Wifi_Send_BMS_Func sets after each request.
            MainForm.timout_state = false;
            fm.StripStatus2.Text = rmResource.GetString("Communication_Status_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("normal_" + MultiLanguage.getCurrentLanguage());
            switch (instruct)
            {
                // A search reply is decoded and shown like a BMS read, but it is not saved.
                case udp_search_equ:        //搜索设备响应
                    Deal_Data.BMS_Decode_Data(4,rx_buf);
                    Deal_Data.BMS_Info_DisPlay(fm);
                    Deal_Data.BMS_Staus_DisPlay(fm);
                    break;
                // Decoded and shown like a search reply, then passed to BMS_Save_Data, so each
                // periodic read is stored.
                case udp_read_bms:          //读取BMS信息
                    Deal_Data.BMS_Decode_Data(4, rx_buf);
                    Deal_Data.BMS_Info_DisPlay(fm);
                    Deal_Data.BMS_Staus_DisPlay(fm);
                    Deal_Data.BMS_Save_Data(fm);
                    break;
                case udp_cal_current:      //校准电流成功
                    MessageBox.Show(rmResource.GetString("Current_calibration_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("successful_" + MultiLanguage.getCurrentLanguage()));
                    break;
                case udp_calc_error://校准电流失败
                    MessageBox.Show(rmResource.GetString("Current_calibration_" + MultiLanguage.getCurrentLanguage()) +rmResource.GetString("failed_" + MultiLanguage.getCurrentLanguage()));
                    break;
                case udp_cal_voltage:      //校准电压成功
                    MessageBox.Show(rmResource.GetString("Voltage_calibration_" + MultiLanguage.getCurrentLanguage()) +rmResource.GetString("successful_" + MultiLanguage.getCurrentLanguage()));
                    break;
                case udp_calv_error://校准电压失败
                    MessageBox.Show(rmResource.GetString("Voltage_calibration_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("failed_" + MultiLanguage.getCurrentLanguage()));
                    break;
                case udp_set_baudrate://设置波特率成功
                    MessageBox.Show(rmResource.GetString("Set_baud_rate_" + MultiLanguage.getCurrentLanguage()) +rmResource.GetString("successful_" + MultiLanguage.getCurrentLanguage()));
                    break;
                case udp_setbad_error://设置波特率失败
                    MessageBox.Show(rmResource.GetString("Set_baud_rate_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("failed_" + MultiLanguage.getCurrentLanguage()));
                    break;

                // The success box is skipped when bms_not_show is set, which happens for reads
                // issued after a setting change or before the first sample. The flag is cleared
                // here so the next read reports again.
                case udp_read_sysinf:
                    Deal_Data.BMS_SYS_Data(fm,4, rx_buf);
                    if (!bms_not_show)
                    {
                        MessageBox.Show(rmResource.GetString("Read_information_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("successful_" + MultiLanguage.getCurrentLanguage()));
                    }
                    bms_not_show = false;
                    break;
                case udp_set_number://设置设备号成功
                    MessageBox.Show(rmResource.GetString("Set_SN_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("successful_" + MultiLanguage.getCurrentLanguage()));
                    break;
                case udp_set_ratedcap://设置额定容量成功
                    MessageBox.Show(rmResource.GetString("Set_rated_capacity_" + MultiLanguage.getCurrentLanguage()) +rmResource.GetString("successful_" + MultiLanguage.getCurrentLanguage()));
                    break;
                case udp_set_remain_cap://设置剩余容量成功
                    MessageBox.Show(rmResource.GetString("Set_remain_capacity_" + MultiLanguage.getCurrentLanguage()) +rmResource.GetString("successful_" + MultiLanguage.getCurrentLanguage()));
                    break;
                case udp_setcap_error://设置额定容量失败
                    MessageBox.Show(rmResource.GetString("Set_rated_capacity_" + MultiLanguage.getCurrentLanguage()) +rmResource.GetString("failed_" + MultiLanguage.getCurrentLanguage()));
                    break;
                case udp_setrcap_error://设置剩余容量失败
                    MessageBox.Show(rmResource.GetString("Set_remain_capacity_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("failed_" + MultiLanguage.getCurrentLanguage()));
                    break;
                // After a successful setting, a system-information read is requested with its
                // success popup suppressed.
                case udp_set_xlmk://设置限流门成功
                    MessageBox.Show(rmResource.GetString("Set_limiter_" + MultiLanguage.getCurrentLanguage()) +rmResource.GetString("successful_" + MultiLanguage.getCurrentLanguage()));
                    bms_not_show = true;
                    MainForm.read_sys_info();
                    break;
                case udp_set_master://设置主从机
                    MessageBox.Show(rmResource.GetString("Set_the_master_slave_address_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("successful_" + MultiLanguage.getCurrentLanguage()));
                    bms_not_show = true;
                    MainForm.read_sys_info();
                    break;
                case udp_set_inv_type://设置逆变器协议
                    MessageBox.Show(rmResource.GetString("Set_inverter_type_" + MultiLanguage.getCurrentLanguage()) +rmResource.GetString("successful_" + MultiLanguage.getCurrentLanguage()));
                    bms_not_show = true;
                    MainForm.read_sys_info();
                    break;
                case udp_set_display_type://设置显示屏成功
                    MessageBox.Show(rmResource.GetString("Set_display_type_" + MultiLanguage.getCurrentLanguage()) +rmResource.GetString("successful_" + MultiLanguage.getCurrentLanguage()));
                    bms_not_show = true;
                    MainForm.read_sys_info();
                    break;
                // The RS485 protocol and inverter parameter cases reuse the inverter-type message
                // text.
                case udp_set_inv_485_type://设置RS485通信协议成功
                    MessageBox.Show(rmResource.GetString("Set_inverter_type_" + MultiLanguage.getCurrentLanguage()) +rmResource.GetString("successful_" + MultiLanguage.getCurrentLanguage()));
                    bms_not_show = true;
                    MainForm.read_sys_info();
                    break;
                case udp_set_inv_param:
                    MessageBox.Show(rmResource.GetString("Set_inverter_type_" + MultiLanguage.getCurrentLanguage()) +rmResource.GetString("successful_" + MultiLanguage.getCurrentLanguage()));
                    bms_not_show = true;
                    MainForm.read_sys_info();
                    break;

                // The later set commands report failure as their code plus 0x80 and are matched by
                // that sum; unlike success, no system-information read follows.
                case (udp_set_xlmk+0x80)://设置限流门失败
                    MessageBox.Show(rmResource.GetString("Set_limiter_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("failed_" + MultiLanguage.getCurrentLanguage()));
                    break;
                case (udp_set_master + 0x80)://设置主从机失败
                    MessageBox.Show(rmResource.GetString("Set_the_master_slave_address_" + MultiLanguage.getCurrentLanguage()) +rmResource.GetString("failed_" + MultiLanguage.getCurrentLanguage()));
                    break;
                case (udp_set_inv_type + 0x80)://设置逆变器协议失败
                    MessageBox.Show(rmResource.GetString("Set_inverter_type_" + MultiLanguage.getCurrentLanguage()) +rmResource.GetString("failed_" + MultiLanguage.getCurrentLanguage()));
                    break;
                case (udp_set_display_type + 0x80)://设置显示屏失败
                    MessageBox.Show(rmResource.GetString("Set_display_type_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("failed_" + MultiLanguage.getCurrentLanguage()));
                    break;
                case (udp_set_inv_485_type + 0x80)://设置RS485通信协议失败
                    MessageBox.Show(rmResource.GetString("Set_inverter_type_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("failed_" + MultiLanguage.getCurrentLanguage()));
                    break;
                case (udp_set_inv_param + 0x80):
                    MessageBox.Show(rmResource.GetString("Set_inverter_type_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("failed_" + MultiLanguage.getCurrentLanguage()));
                    break;
                // Each OTA reply code is handed to its own Upgrade handler.
                case udp_entry_ota: //响应 进入ota.
                    Upgrade.Accept_Reset(fm);
                    break;
                case udp_ota_mode: //响应进入ota模式.
                    Upgrade.Accept_ResetOK(fm);
                    break;
                case udp_erase_flash://擦除APP1
                    Upgrade.Erase_CopyFlash(fm);
                    break;
                case udp_flash_write://烧W数据
                    uint flash_addr;
                    // Write acknowledgement carries the written frame's flash address, 32-bit
                    // big-endian in bytes 2 to 5, which is passed on to Upgrade.Write_Success.
                    flash_addr = rx_buf[2];
                    flash_addr = ((flash_addr << 8) | rx_buf[3]);
                    flash_addr = ((flash_addr << 8) | rx_buf[4]);
                    flash_addr = ((flash_addr << 8) | rx_buf[5]);
                    Upgrade.Write_Success(fm,flash_addr);
                    break;
                case udp_ota_error://烧写出现错误.
                    Upgrade.Write_Failure(fm);
                    break;
                case udp_ota_complete: //烧写app1完成.
                    Upgrade.Copy_Complete(fm);
                    break;
                case udp_start_newapp: //新程序启动成功
                    Upgrade.Upgrade_Complete(fm);
                    break;
                // Unknown codes, including any reply to the motor and limit commands, are ignored.
                default:
                    break;
            }
        }
        /// <summary>
        /// Builds one request payload for Instruct and sends it to target_ip through udp_client.
        /// Every payload is the code as two big-endian bytes, a two-byte big-endian field, then the
        /// data. On empty or out-of-range input, a message box is shown and nothing is sent. Most
        /// requests then start the reply wait; the OTA entry and erase requests and the three limit
        /// commands do not.
        /// </summary>
        public static void Wifi_Send_BMS_Func(MainForm fm, ushort Instruct)
        {
            byte j;
            int temp,temp1,temp2;
            string sn;

            // The largest payload built here is 20 bytes (code, length field and 16-byte serial),
            // well within 64.
            byte[] pro_txd = new byte[64];
            byte pro_txd_num = 0;

            switch (Instruct)
            {
                // The search and read requests send the same bytes apart from the code: the code,
                // then 0x00 0x10 and 0x00 0x32.
                case udp_search_equ:
                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = (byte)udp_search_equ;
                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = 0x10;
                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = 0x32;
                    udp_client(target_ip, pro_txd_num, pro_txd);
                    // Starts the reply wait by setting MainForm's timeout fields; any payload
                    // reaching Wifi_Data_Process clears timout_state again.
                    MainForm.timout_state = true;
                    MainForm.com_timout = 5;
                    MainForm.timout_count = 0;
                    break;
                case udp_read_bms:
                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = (byte)udp_read_bms;
                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = 0x10;
                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = 0x32;
                    udp_client(target_ip, pro_txd_num, pro_txd);
                    MainForm.timout_state = true;
                    MainForm.com_timout = 5;
                    MainForm.timout_count = 0;
                    break;

                case udp_cal_voltage:

                    // Only an empty box is rejected before parsing. The value must then be 101 to
                    // 4999 and is sent as two big-endian bytes, so 3300 becomes 0x0C 0xE4.
                    if (fm.check_volt.Text == "")
                    {
                        MessageBox.Show(rmResource.GetString("Please_input_the_voltage_value_" + MultiLanguage.getCurrentLanguage()));
                        break;
                    }
                    temp = Convert.ToInt32(fm.check_volt.Text);
                    if (temp > 100 && temp < 5000)
                    {
                        pro_txd[pro_txd_num++] = 0x00;
                        pro_txd[pro_txd_num++] = (byte)udp_cal_voltage;
                        pro_txd[pro_txd_num++] = 0x00;
                        pro_txd[pro_txd_num++] = 0x02;

                        pro_txd[pro_txd_num++] = (byte)(temp >> 8);
                        pro_txd[pro_txd_num++] = (byte)(temp >> 0);

                        udp_client(target_ip, pro_txd_num, pro_txd);
                        MainForm.timout_state = true;
                        MainForm.com_timout = 5;
                        MainForm.timout_count = 0;
                    }
                    else
                    {
                        MessageBox.Show(rmResource.GetString("Input_voltage_data_error_" + MultiLanguage.getCurrentLanguage()));
                    }
                    break;
                case udp_cal_current:
                    if (fm.check_current.Text == "")
                    {
                        MessageBox.Show(rmResource.GetString("Please_input_the_current_value_" + MultiLanguage.getCurrentLanguage()));
                        break;
                    }
                    // The sign is dropped, so -2000 and 2000 send the same value. The accepted
                    // range is then 101 to 499999, sent as four big-endian bytes, so 2000 becomes
                    // 00 00 07 D0.
                    temp1 = Convert.ToInt32(fm.check_current.Text);
                    if (temp1 < 0)
                        temp1 = -temp1;
                    if (temp1 > 100 && temp1 < 500000)
                    {
                        pro_txd[pro_txd_num++] = 0x00;
                        pro_txd[pro_txd_num++] = (byte)udp_cal_current;

                        pro_txd[pro_txd_num++] = 0x00;
                        pro_txd[pro_txd_num++] = 0x04;

                        pro_txd[pro_txd_num++] = (byte)(temp1 >> 24);
                        pro_txd[pro_txd_num++] = (byte)(temp1 >> 16);
                        pro_txd[pro_txd_num++] = (byte)(temp1 >> 8);
                        pro_txd[pro_txd_num++] = (byte)(temp1 >> 0);

                        udp_client(target_ip, pro_txd_num, pro_txd);
                        MainForm.timout_state = true;
                        MainForm.com_timout = 5;
                        MainForm.timout_count = 0;
                    }
                    else
                    {
                        MessageBox.Show(rmResource.GetString("Input_current_data_error_" + MultiLanguage.getCurrentLanguage()));
                    }
                    break;
                // Carries no data: the code is followed by a zero length field.
                case udp_read_sysinf:
                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = (byte)udp_read_sysinf;

                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = 0x00;

                    udp_client(target_ip, pro_txd_num, pro_txd);
                    MainForm.timout_state = true;
                    MainForm.com_timout = 5;
                    MainForm.timout_count = 0;
                    break;

                // The serial must be exactly 16 characters; each character is cast to one byte,
                // keeping its low 8 bits.
                case udp_set_number:
                    sn = fm.text_sn.Text;
                    if (fm.text_sn.Text.Length == 16)
                    {
                        pro_txd[pro_txd_num++] = 0x00;
                        pro_txd[pro_txd_num++] = (byte)udp_set_number;

                        pro_txd[pro_txd_num++] = 0x00;
                        pro_txd[pro_txd_num++] = 0x10;

                        for (j = 0; j < 16; j++)
                        {
                            pro_txd[pro_txd_num++] = (byte)sn[j];
                        }

                        udp_client(target_ip, pro_txd_num, pro_txd);
                        MainForm.timout_state = true;
                        MainForm.com_timout = 5;
                        MainForm.timout_count = 0;
                    }
                    else
                    {
                        MessageBox.Show(rmResource.GetString("Please_enter_16_data_" + MultiLanguage.getCurrentLanguage()));
                    }
                    break;
                // Reads the same set_cap box as udp_set_remain_cap, with the same 101 to 499999
                // range and 4-byte big-endian layout; only the code differs.
                case udp_set_ratedcap:
                    if (fm.set_cap.Text == "")
                    {
                        MessageBox.Show(rmResource.GetString("Please_enter_the_capacity_value_" + MultiLanguage.getCurrentLanguage()));
                        break;
                    }
                    temp2 = Convert.ToInt32(fm.set_cap.Text);
                    if (temp2 > 100 && temp2 < 500000)
                    {
                        pro_txd[pro_txd_num++] = 0x00;
                        pro_txd[pro_txd_num++] = (byte)udp_set_ratedcap;

                        pro_txd[pro_txd_num++] = 0x00;
                        pro_txd[pro_txd_num++] = 0x04;

                        pro_txd[pro_txd_num++] = (byte)(temp2 >> 24);
                        pro_txd[pro_txd_num++] = (byte)(temp2 >> 16);
                        pro_txd[pro_txd_num++] = (byte)(temp2 >> 8);
                        pro_txd[pro_txd_num++] = (byte)(temp2 >> 0);

                        udp_client(target_ip, pro_txd_num, pro_txd);
                        MainForm.timout_state = true;
                        MainForm.com_timout = 5;
                        MainForm.timout_count = 0;
                    }
                    else
                    {
                        MessageBox.Show(rmResource.GetString("Input_capacity_data_error_" + MultiLanguage.getCurrentLanguage()));
                    }
                    break;
                case udp_set_remain_cap:
                    if (fm.set_cap.Text == "")
                    {
                        MessageBox.Show(rmResource.GetString("Please_enter_the_capacity_value_" + MultiLanguage.getCurrentLanguage()));
                        break;
                    }
                    temp2 = Convert.ToInt32(fm.set_cap.Text);
                    if (temp2 > 100 && temp2 < 500000)
                    {
                        pro_txd[pro_txd_num++] = 0x00;
                        pro_txd[pro_txd_num++] = (byte)udp_set_remain_cap;

                        pro_txd[pro_txd_num++] = 0x00;
                        pro_txd[pro_txd_num++] = 0x04;

                        pro_txd[pro_txd_num++] = (byte)(temp2 >> 24);
                        pro_txd[pro_txd_num++] = (byte)(temp2 >> 16);
                        pro_txd[pro_txd_num++] = (byte)(temp2 >> 8);
                        pro_txd[pro_txd_num++] = (byte)(temp2 >> 0);

                        udp_client(target_ip, pro_txd_num, pro_txd);
                        MainForm.timout_state = true;
                        MainForm.com_timout = 5;
                        MainForm.timout_count = 0;
                    }
                    else
                    {
                        MessageBox.Show(rmResource.GetString("Input_capacity_data_error_" + MultiLanguage.getCurrentLanguage()));
                    }
                    break;
                // Selection index 1 sends 0xAA; any other selection sends 0x00.
                case udp_set_xlmk:
                    if (fm.box_xlmk.Text == "")
                    {
                        MessageBox.Show(rmResource.GetString("Please_select_the_limiter_switch_" + MultiLanguage.getCurrentLanguage()));
                        break;
                    }
                    if (fm.box_xlmk.SelectedIndex == 1)
                        temp = 0xaa;
                    else
                        temp = 0x00;
                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = (byte)udp_set_xlmk;

                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = 0x01;

                    pro_txd[pro_txd_num++] = (byte)(temp);

                    udp_client(target_ip, pro_txd_num, pro_txd);
                    MainForm.timout_state = true;
                    MainForm.com_timout = 5;
                    MainForm.timout_count = 0;
                    break;
                // The combo box's selected index is sent as the single data byte, so the order of
                // the list items decides the value sent; the inverter and display cases below work
                // the same way.
                case udp_set_master:
                    if (fm.cbb_bms_addr.Text == "")
                    {
                        MessageBox.Show(rmResource.GetString("Please_select_an_address_" + MultiLanguage.getCurrentLanguage()));
                        break;
                    }
                    temp1 = Convert.ToByte(fm.cbb_bms_addr.SelectedIndex);
                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = (byte)udp_set_master;

                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = 0x01;

                    pro_txd[pro_txd_num++] = (byte)(temp1);

                    udp_client(target_ip, pro_txd_num, pro_txd);
                    MainForm.timout_state = true;
                    MainForm.com_timout = 5;
                    MainForm.timout_count = 0;
                    break;
                case udp_set_inv_type:
                    if (fm.cbb_inv_type.Text == "")
                    {
                        MessageBox.Show(rmResource.GetString("Please_select_inverter_" + MultiLanguage.getCurrentLanguage()));
                        break;
                    }
                    temp2 = Convert.ToByte(fm.cbb_inv_type.SelectedIndex);
                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = (byte)udp_set_inv_type;

                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = 0x01;

                    pro_txd[pro_txd_num++] = (byte)(temp2);

                    udp_client(target_ip, pro_txd_num, pro_txd);
                    MainForm.timout_state = true;
                    MainForm.com_timout = 5;
                    MainForm.timout_count = 0;
                    break;
                case udp_set_inv_485_type:
                    if (fm.cbb_inv_485_type.Text == "")
                    {
                        MessageBox.Show(rmResource.GetString("Please_select_inverter_" + MultiLanguage.getCurrentLanguage()));
                        break;
                    }
                    temp2 = Convert.ToByte(fm.cbb_inv_485_type.SelectedIndex);
                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = (byte)udp_set_inv_485_type;

                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = 0x01;

                    pro_txd[pro_txd_num++] = (byte)(temp2);

                    udp_client(target_ip, pro_txd_num, pro_txd);
                    MainForm.timout_state = true;
                    MainForm.com_timout = 5;
                    MainForm.timout_count = 0;
                    break;
                case udp_set_inv_param:
                    // All four boxes must be filled; the prompt shown here is the inverter
                    // selection message.
                    if (fm.tb_single_max_chg_volt.Text == "" || fm.tb_single_min_dsg_volt.Text=="" ||fm.tb_single_max_chg_current.Text==""||fm.tb_single_max_dsg_current.Text=="")
                    {
                        MessageBox.Show(rmResource.GetString("Please_select_inverter_" + MultiLanguage.getCurrentLanguage()));
                        break;
                    }
                    // Each value is divided by 100 with integer division and cast to 16 bits, so
                    // 3650 becomes 36 (0x00 0x24). The four values go out big-endian in this
                    // order.
                    ushort max_chg_volt = (ushort)(Convert.ToUInt32(fm.tb_single_max_chg_volt.Text) / 100);
                    ushort min_dsg_volt = (ushort)(Convert.ToUInt32(fm.tb_single_min_dsg_volt.Text) / 100);
                    ushort max_chg_current = (ushort)(Convert.ToUInt32(fm.tb_single_max_chg_current.Text) / 100);
                    ushort max_dsg_current = (ushort)(Convert.ToUInt32(fm.tb_single_max_dsg_current.Text) / 100);

                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = (byte)udp_set_inv_param;

                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = 0x08;

                    pro_txd[pro_txd_num++] = (byte)(max_chg_volt >> 8);
                    pro_txd[pro_txd_num++] = (byte)(max_chg_volt);
                    pro_txd[pro_txd_num++] = (byte)(min_dsg_volt >> 8);
                    pro_txd[pro_txd_num++] = (byte)(min_dsg_volt);
                    pro_txd[pro_txd_num++] = (byte)(max_chg_current >> 8);
                    pro_txd[pro_txd_num++] = (byte)(max_chg_current);
                    pro_txd[pro_txd_num++] = (byte)(max_dsg_current >> 8);
                    pro_txd[pro_txd_num++] = (byte)(max_dsg_current);

                    udp_client(target_ip, pro_txd_num, pro_txd);
                    MainForm.timout_state = true;
                    MainForm.com_timout = 5;
                    MainForm.timout_count = 0;
                    break;
                case udp_set_display_type:
                    if (fm.cbb_display_type.Text == "")
                    {
                        MessageBox.Show(rmResource.GetString("Please_select_the_display_module_" + MultiLanguage.getCurrentLanguage()));
                        break;
                    }
                    temp2 = Convert.ToByte(fm.cbb_display_type.SelectedIndex);
                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = (byte)udp_set_display_type;

                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = 0x01;

                    pro_txd[pro_txd_num++] = (byte)(temp2);

                    udp_client(target_ip, pro_txd_num, pro_txd);
                    MainForm.timout_state = true;
                    MainForm.com_timout = 5;
                    MainForm.timout_count = 0;
                    break;
                // The OTA entry and erase requests carry a zero length field and two zero bytes
                // and do not start the reply wait; UDP_OTA_Task keeps its own tick counts for
                // them.
                case udp_entry_ota:
                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = (byte)udp_entry_ota;

                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = 0x00;

                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = 0x00;

                    udp_client(target_ip, pro_txd_num, pro_txd);
                    break;
                case udp_erase_flash:
                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = (byte)udp_erase_flash;

                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = 0x00;

                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = 0x00;

                    udp_client(target_ip, pro_txd_num, pro_txd);
                    break;
                // Both values are sent as their low 16 bits, big-endian, with no range check.
                case udp_set_pwm:
                    int motor_pwm, teer_pwm;
                    if (fm.motor_pwm.Text == "" || fm.teer_pwm.Text == "")
                    {
                        MessageBox.Show(" ");
                        break;
                    }
                    motor_pwm = Convert.ToInt32(fm.motor_pwm.Text);
                    teer_pwm = Convert.ToInt32(fm.teer_pwm.Text);

                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = (byte)udp_set_pwm;

                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = 0x04;

                    pro_txd[pro_txd_num++] = (byte)(motor_pwm >> 8);
                    pro_txd[pro_txd_num++] = (byte)(motor_pwm >> 0);

                    pro_txd[pro_txd_num++] = (byte)(teer_pwm >> 8);
                    pro_txd[pro_txd_num++] = (byte)(teer_pwm >> 0);

                    udp_client(target_ip, pro_txd_num, pro_txd);
                    MainForm.timout_state = true;
                    MainForm.com_timout = 5;
                    MainForm.timout_count = 0;
                    break;
                // Each limit adjustment sends only the low byte of the entered value, followed by
                // a zero byte, so 300 goes out as 0x2C 0x00. No reply wait is started.
                case udp_ledc_offset:
                    int offset_val;
                    if (fm.edt_dj1.Text == "")
                    {
                        MessageBox.Show(" ");
                        break;
                    }
                    offset_val = Convert.ToInt32(fm.edt_dj1.Text);

                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = (byte)udp_ledc_offset;

                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = 0x02;

                    pro_txd[pro_txd_num++] = (byte)(offset_val);
                    pro_txd[pro_txd_num++] = 0;
                    udp_client(target_ip, pro_txd_num, pro_txd);
                    break;
                case udp_ledc_max_left:

                    int left_val;
                    if (fm.edt_dj2.Text == "")
                    {
                        MessageBox.Show(" ");
                        break;
                    }
                    left_val = Convert.ToInt32(fm.edt_dj2.Text);
                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = (byte)udp_ledc_max_left;

                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = 0x02;

                    pro_txd[pro_txd_num++] = (byte)(left_val);
                    pro_txd[pro_txd_num++] = 0;
                    udp_client(target_ip, pro_txd_num, pro_txd);
                    break;

                case udp_ledc_max_right:

                    if (fm.edt_dj3.Text == "")
                    {
                        MessageBox.Show(" ");
                        break;
                    }
                    int right_val;
                    right_val = Convert.ToInt32(fm.edt_dj3.Text);
                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = (byte)udp_ledc_max_right;

                    pro_txd[pro_txd_num++] = 0x00;
                    pro_txd[pro_txd_num++] = 0x02;

                    pro_txd[pro_txd_num++] = (byte)(right_val);
                    pro_txd[pro_txd_num++] = 0;
                    udp_client(target_ip, pro_txd_num, pro_txd);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Advances the firmware-update state machine by one tick, using udp_client_timout to count
        /// ticks in the current state. Each waiting state sends its request on its first tick and
        /// gives up past its limit. Giving up means clearing udp_ota_start, logging a timeout with
        /// the time and re-enabling the file and update buttons. The only state change made here is
        /// from erase to write.
        /// </summary>
        public static void UDP_OTA_Task(MainForm fm)
        {
            if (udp_ota_state == udp_entry_ota)
            {
                udp_client_timout++;
                // The first-tick send relies on udp_client_timout being 0 when this state is
                // entered. The wait ends at tick 31, about three seconds at the 100 ms interval
                // set in this class.
                if (udp_client_timout == 1)
                {
                    Wifi_Send_BMS_Func(fm, udp_entry_ota);
                }
                else if(udp_client_timout>30)
                {
                    // Resets the tick counter so the next update starts counting from zero.
                    udp_client_timout = 0;
                    udp_ota_state = udp_ota_null;
                    udp_ota_start = false;
                    DateTime dt = System.DateTime.Now;
                    fm.text_updata.AppendText(dt + ": " + rmResource.GetString("Communication_timeout_" + MultiLanguage.getCurrentLanguage()) + Environment.NewLine);
                    fm.open_hex.Enabled = true;
                    fm.btn_updata.Enabled = true;
                }
            }
            else if(udp_ota_state == udp_ota_mode)
            {
                udp_client_timout++;
                // Requests the erase on the first tick and allows up to 100 ticks before giving
                // up.
                if (udp_client_timout == 1)
                {
                    Wifi_Send_BMS_Func(fm, udp_erase_flash);
                }
                else if(udp_client_timout > 100)
                {
                    udp_client_timout = 0;
                    udp_ota_state = udp_ota_null;
                    udp_ota_start = false;
                    DateTime dt = System.DateTime.Now;
                    fm.text_updata.AppendText(dt + ": " + rmResource.GetString("Communication_timeout_" + MultiLanguage.getCurrentLanguage()) + Environment.NewLine);
                    fm.open_hex.Enabled = true;
                    fm.btn_updata.Enabled = true;
                }
            }
            else if(udp_ota_state==udp_erase_flash)
            {
                // Write_To_Flash is called once, then the state moves on to udp_flash_write.
                Upgrade.Write_To_Flash(fm);
                udp_ota_state = udp_flash_write;
            }
            else if(udp_ota_state == udp_flash_write)
            {
                udp_client_timout++;
                // Resends the current frame, hex_num bytes of hex_buf, every fifth tick. The
                // modulo test comes first, so ticks 5, 10 … 50 resend and tick 51 is the first to
                // reach the timeout branch; without a counter reset, the transfer is dropped after
                // ten resends.
                if (udp_client_timout % 5 == 0)
                {
                    udp_client(wifi_udp.target_ip, Upgrade.hex_num, Upgrade.hex_buf);
                }
                else if (udp_client_timout > 50)
                {
                    udp_client_timout = 0;
                    udp_ota_state = udp_ota_null;
                    udp_ota_start = false;
                    DateTime dt = System.DateTime.Now;
                    fm.text_updata.AppendText(dt + ": " + rmResource.GetString("Communication_timeout_" + MultiLanguage.getCurrentLanguage()) + Environment.NewLine);
                    fm.open_hex.Enabled = true;
                    fm.btn_updata.Enabled = true;
                }
            }
            else if(udp_ota_state == udp_ota_complete)
            {
                // Waits up to 20 ticks in the completed state, then reports a timeout.
                udp_client_timout++;
                if(udp_client_timout>20)
                {
                    udp_client_timout = 0;
                    udp_ota_state = udp_ota_null;
                    udp_ota_start = false;
                    DateTime dt = System.DateTime.Now;
                    fm.text_updata.AppendText(dt + ": " + rmResource.GetString("Communication_timeout_" + MultiLanguage.getCurrentLanguage()) + Environment.NewLine);
                    fm.open_hex.Enabled = true;
                    fm.btn_updata.Enabled = true;
                }
            }
        }
        /// <summary>
        /// Set before an automatic system-information read so its success popup is skipped; the
        /// udp_read_sysinf reply handler clears it.
        /// </summary>
        public static bool bms_not_show = false;
        /// <summary>
        /// Does nothing unless the listener runs. Otherwise it takes only the first branch that
        /// applies: the OTA machine, the search broadcasts, or the first pending button flag whose
        /// wait has passed. So at most one request goes out per tick, and flags further down the
        /// chain wait until those above are cleared. samp_count is incremented on every tick.
        /// </summary>
        public static void wifi_timer_task(MainForm fm)
        {
            if (IsUdpcRecvStart)
            {
                if (udp_ota_start)
                {
                    UDP_OTA_Task(fm);
                }
                else if (MainForm.Search_EQU)
                {
                    // search_count values 0 to 10 give eleven broadcasts, one per tick; on the
                    // twelfth tick the timer stops and the search button is restored.
                    if (search_count <= 10)
                    {
                        // Overwrites the target fields with the host identity and Broadcast_IP;
                        // they keep these values until click_udp_connect copies a board's fields
                        // back in.
                        target_type = host_type;
                        target_ip = Broadcast_IP;
                        target_sn = host_sn;
                        Wifi_Send_BMS_Func(fm, udp_search_equ);
                        search_count++;
                    }
                    else
                    {
                        // Stopping the timer here also stops every other periodic request until
                        // udp_timer is started again.
                        fm.udp_timer.Stop();
                        fm.udp_timer.Enabled = false;
                        fm.btn_search.Enabled = true;
                        search_count = 0;
                        MainForm.Search_EQU = false;
                        fm.btn_search.Text = rmResource.GetString("Search_device_" + MultiLanguage.getCurrentLanguage());
                    }
                }
                else if (MainForm.BTN_Volt && MainForm.samp_count >= MainForm.samp_timout)
                {
                    // Each button flag is cleared before sending, so the request is attempted once
                    // even if input validation rejects it.
                    MainForm.BTN_Volt = false;
                    Wifi_Send_BMS_Func(fm, udp_cal_voltage);

                    // TimeSet divided by 100 gives the wait in ticks before the next request; 1000
                    // gives 10 ticks, one second at the 100 ms interval. It is parsed again after
                    // every send.
                    MainForm.samp_timout = Convert.ToInt32(fm.TimeSet.Text) / 100;
                    MainForm.samp_count = 0;
                }
                else if (MainForm.BTN_Current && MainForm.samp_count >= MainForm.samp_timout)
                {
                    MainForm.BTN_Current = false;
                    Wifi_Send_BMS_Func(fm, udp_cal_current);
                    MainForm.samp_timout = Convert.ToInt32(fm.TimeSet.Text) / 100;
                    MainForm.samp_count = 0;
                }
                else if (MainForm.BTN_SetCap && MainForm.samp_count >= MainForm.samp_timout)
                {
                    MainForm.BTN_SetCap = false;
                    Wifi_Send_BMS_Func(fm, udp_set_ratedcap);
                    MainForm.samp_timout = Convert.ToInt32(fm.TimeSet.Text) / 100;
                    MainForm.samp_count = 0;
                }
                else if (MainForm.BTN_SetRCap && MainForm.samp_count >= MainForm.samp_timout)
                {
                    MainForm.BTN_SetRCap = false;
                    Wifi_Send_BMS_Func(fm, udp_set_remain_cap);
                    MainForm.samp_timout = Convert.ToInt32(fm.TimeSet.Text) / 100;
                    MainForm.samp_count = 0;
                }
                else if (MainForm.BTN_ReadSYS && MainForm.samp_count >= MainForm.samp_timout)
                {
                    MainForm.BTN_ReadSYS = false;
                    Wifi_Send_BMS_Func(fm, udp_read_sysinf);

                    MainForm.samp_timout = Convert.ToInt32(fm.TimeSet.Text) / 100;
                    MainForm.samp_count = 0;
                }
                else if (MainForm.BTN_SetSN && MainForm.samp_count >= MainForm.samp_timout)
                {
                    MainForm.BTN_SetSN = false;
                    Wifi_Send_BMS_Func(fm, udp_set_number);
                    MainForm.samp_timout = Convert.ToInt32(fm.TimeSet.Text) / 100;
                    MainForm.samp_count = 0;
                }
                else if (MainForm.BTN_Set_XLMK && MainForm.samp_count >= MainForm.samp_timout)
                {
                    MainForm.BTN_Set_XLMK = false;
                    Wifi_Send_BMS_Func(fm, udp_set_xlmk);
                    MainForm.samp_timout = Convert.ToInt32(fm.TimeSet.Text) / 100;
                    MainForm.samp_count = 0;
                }
                else if (MainForm.BTN_Set_Bms_Addr && MainForm.samp_count >= MainForm.samp_timout)
                {
                    MainForm.BTN_Set_Bms_Addr = false;
                    Wifi_Send_BMS_Func(fm, udp_set_master);
                    MainForm.samp_timout = Convert.ToInt32(fm.TimeSet.Text) / 100;
                    MainForm.samp_count = 0;
                }
                else if (MainForm.BTN_Set_Inv_Type && MainForm.samp_count >= MainForm.samp_timout)
                {
                    MainForm.BTN_Set_Inv_Type = false;
                    Wifi_Send_BMS_Func(fm, udp_set_inv_type);
                    MainForm.samp_timout = Convert.ToInt32(fm.TimeSet.Text) / 100;
                    MainForm.samp_count = 0;
                }
                else if (MainForm.BTN_Set_Display_Type && MainForm.samp_count >= MainForm.samp_timout)
                {
                    MainForm.BTN_Set_Display_Type = false;
                    Wifi_Send_BMS_Func(fm, udp_set_display_type);
                    MainForm.samp_timout = Convert.ToInt32(fm.TimeSet.Text) / 100;
                    MainForm.samp_count = 0;
                }
                else if (MainForm.BTN_Set_Inv_485_Type && MainForm.samp_count >= MainForm.samp_timout)
                {
                    MainForm.BTN_Set_Inv_485_Type = false;
                    Wifi_Send_BMS_Func(fm, udp_set_inv_485_type);
                    MainForm.samp_timout = Convert.ToInt32(fm.TimeSet.Text) / 100;
                    MainForm.samp_count = 0;
                }
                else if (MainForm.BTN_Set_Inv_Param && MainForm.samp_count >= MainForm.samp_timout)
                {
                    MainForm.BTN_Set_Inv_Param = false;
                    Wifi_Send_BMS_Func(fm, udp_set_inv_param);
                    MainForm.samp_timout = Convert.ToInt32(fm.TimeSet.Text) / 100;
                    MainForm.samp_count = 0;
                }
                else if (MainForm.BTN_Sample && MainForm.samp_count >= MainForm.samp_timout)
                {
                    // BTN_Sample is never cleared here, so sampling repeats on every wait. Until
                    // the software version box is filled, each sample requests system information
                    // with the popup suppressed; after that, each sample sends udp_read_bms.
                    if (fm.soft_ver.Text != "")
                    {
                        Wifi_Send_BMS_Func(fm, udp_read_bms);
                    }
                    else
                    {
                        bms_not_show = true;
                        MainForm.read_sys_info();
                    }
                    
                    MainForm.samp_timout = Convert.ToInt32(fm.TimeSet.Text) / 100;
                    MainForm.samp_count = 0;
                }
                MainForm.samp_count++;
                // Because of this wrap, the checks above only ever see samp_count values from 0 to
                // 200, so a wait longer than 200 ticks is never reached.
                if (MainForm.samp_count > 200)
                {
                    MainForm.samp_count = 0;
                }
            }
        }
        #endregion 
    }
}
