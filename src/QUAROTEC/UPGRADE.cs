/*
 * Drives a firmware upgrade over UDP from the lines of a hex file held in hex_lines. Start_Updata
 * arms the shared wifi_udp state machine, and the reply handlers below move wifi_udp.udp_ota_state
 * on as the device answers. Each handler does nothing unless wifi_udp.udp_ota_start is set, so
 * replies that arrive after an abort or a finish are ignored. Write_Success calls Write_To_Flash,
 * which packs the next run of contiguous data records into hex_buf, sends it and advances
 * now_lines, the cursor into hex_lines. Progress is shown on the form whenever the whole
 * percentage changes.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using ELLARA.Properties;
using System.Resources;
using System.Reflection;

namespace QUAROTEC
{
    public class Upgrade
    {
        /// <summary>
        /// Looks up UI text by a key joined with the current language suffix, so every message here
        /// needs one resource entry per language.
        /// </summary>
        static ResourceManager rmResource = new ResourceManager("ELLARA.Properties.Resources", Assembly.GetExecutingAssembly());
    
        /// <summary>
        /// Holds one outgoing packet: an 8-byte header followed by record data. The completion
        /// packet reuses only its first 6 bytes.
        /// </summary>
        public static byte[] hex_buf = new byte[1024 + 256];
        /// <summary>
        /// Count of bytes filled in hex_buf; it is also the length passed to udp_client.
        /// </summary>
        public static uint hex_num=0;
        /// <summary>
        /// One entry per hex file line; Start_Updata takes all_lines from its length, so it must be
        /// loaded before an upgrade starts.
        /// </summary>
        public static string[] hex_lines;
        public static int all_lines;
        /// <summary>
        /// Index of the next hex_lines entry to read; Write_To_Flash moves it forward and steps it
        /// back by one when a record must start the next chunk.
        /// </summary>
        public static int now_lines;
        /// <summary>
        /// Start address of the chunk last sent; Write_Success compares the device's reply against
        /// it.
        /// </summary>
        public static uint now_flash_addr = 0;
        /// <summary>
        /// Last percentage shown on the form; the UI is refreshed only when a new value differs
        /// from it.
        /// </summary>
        public static int old_percent, now_percent;
        /// <summary>
        /// Counters and flag read only by Updata_Timer; the other methods here drive wifi_udp's
        /// flag and state instead.
        /// </summary>
        public static byte Reset_Count;
        public static int OTA_Count;
        public static int OTA_Timout;
        public static bool OTA_Start;
        public static ushort OTA_State;
        /// <summary>
        /// Values for OTA_State; Write_Failure and Upgrade_Complete also store Idle_State into
        /// wifi_udp.udp_ota_state.
        /// </summary>
        public const byte Idle_State = 0x00;
        public const byte Reset_State = 0x01;
        public const byte Boot_State = 0x02;
        public const byte Erase_State = 0x03;
        public const byte Updata_State = 0x04;
        public const byte Check_State = 0x05;


        public  const byte reset_bms       = 0x30;   // 复位BMS
        public  const byte reseting        = 0x31;   // 复位中
        public  const byte reset_ok        = 0x32;   // 复位完成
        public  const byte erase           = 0x33;   // 擦除Flash
        public  const byte write_ok        = 0x34;   // 写入OK
        public  const byte write_error     = 0x35;   // 写入失败
        public  const byte write_complete  = 0x36;   // 写入完成
        public  const byte erase_bms       = 0x37;   // 升级状态保持
        public  const byte start_newapp    = 0x38;   // 启动新程序
        public  const byte flash_write     = 0x39;   // 写flash操作
        public  const byte flash_end       = 0x3a;   // 结束Flash操作


        /// <summary>
        /// Builds and sends one UDP packet: either the next chunk of flash data or, once the cursor
        /// reaches the last hex line, the completion packet. It then updates the progress display
        /// and clears the UDP timeout counter. Each call is expected to follow a device reply that
        /// confirms the previous chunk.
        /// </summary>
        public static void Write_To_Flash(MainForm fm)
        {
            string hex_one;
            int data_len=0;
            int i,j;
            // The 5 ms pause is taken on the calling thread before every packet, the final one
            // included.
            Thread.Sleep(5);
            // The last entry of hex_lines is never parsed; reaching it sends the completion packet
            // instead.
            if ((all_lines - 1) == now_lines)
            {
                // Completion packet: 0x00, the udp_ota_complete code and two zero bytes, then the
                // CRC-16 of those four bytes appended low byte first, six bytes in all.
                hex_num = 0;
                hex_buf[hex_num++] = 0x00;
                hex_buf[hex_num++] = (byte)wifi_udp.udp_ota_complete;
                hex_buf[hex_num++] = 0x00;
                hex_buf[hex_num++] = 0x00;
                ushort crc = usbuart.cal_crc16(hex_buf, (int)hex_num);
                hex_buf[hex_num++] = (byte)crc;
                hex_buf[hex_num++] = (byte)(crc >> 8);
                wifi_udp.udp_client(wifi_udp.target_ip, hex_num, hex_buf); 
                Console.WriteLine("ota_end");
            }
            else
            {
                // Bytes 0 to 7 are left for the header filled in after the loop, so record data
                // starts at index 8 and hex_num - 8 is the payload length.
                hex_num = 8;
                // With more than 64 lines left, a chunk reads at most 64 lines. Otherwise it reads
                // up to the line before the last, which the branch above handles on the next call.
                // Example: all_lines 100 and now_lines 40 leave 60 lines, so at most 59 are read,
                // indexes 40 to 98.
                if ((all_lines - now_lines) > 64)
                {
                    for (i = 0; i < 64; i++)
                    {
                        hex_one = hex_lines[now_lines];
                        now_lines++;
                        int hex_len = hex_one.Length;
                        data_len = Convert.ToByte(hex_one.Substring(1, 2), 16);
                        Console.WriteLine(hex_one);
                        // A data record (type 00) whose length fits its byte count has a 4-digit
                        // address with data from index 9; otherwise 44 characters is a 5-digit
                        // address from index 10, 45 a 6-digit one from index 11. Other records add
                        // no data but still advance now_lines.
                        if (hex_len == 11 + data_len * 2 && hex_one.Substring(7, 2) == "00")
                        {
                            // The first data record of a chunk sets the address. A later one whose
                            // 16-bit address does not follow the chunk's data (data running on past
                            // 0xFFFF into the next 64 KiB segment does), or that would not fit in
                            // hex_buf, ends the chunk and is read again as the first record of the
                            // next one.
                            if (hex_num == 8)
                            {
                                now_flash_addr = Convert.ToUInt32(hex_one.Substring(3, 4), 16);
                            }
                            else if (Convert.ToUInt32(hex_one.Substring(3, 4), 16) != ((now_flash_addr + hex_num - 8) & 0xFFFF) || hex_num + data_len > hex_buf.Length)
                            {
                                now_lines--;
                                break;
                            }
                            for (j = 0; j < data_len; j++) 
                            {
                                hex_buf[hex_num++] = Convert.ToByte(hex_one.Substring(j * 2 + 9, 2), 16);
                            }
                        }
                        else if (hex_len == 44)
                        {
                            if (hex_num == 8)
                            {
                                now_flash_addr = Convert.ToUInt32(hex_one.Substring(3, 5), 16);
                            }
                            else if (Convert.ToUInt32(hex_one.Substring(3, 5), 16) != now_flash_addr + hex_num - 8)
                            {
                                now_lines--;
                                break;
                            }
                            for (j = 0; j < data_len; j++)
                            {
                                hex_buf[hex_num++] = Convert.ToByte(hex_one.Substring(j * 2 + 10, 2), 16);
                            }
                        }
                        else if (hex_len == 45)
                        {
                            if (hex_num == 8)
                            {
                                now_flash_addr = Convert.ToUInt32(hex_one.Substring(3, 6), 16);
                            }
                            else if (Convert.ToUInt32(hex_one.Substring(3, 6), 16) != now_flash_addr + hex_num - 8)
                            {
                                now_lines--;
                                break;
                            }
                            for (j = 0; j < data_len; j++)
                            {
                                hex_buf[hex_num++] = Convert.ToByte(hex_one.Substring(j * 2 + 11, 2), 16);
                            }
                        }
                    }
                    // Header: 0x00 and the udp_flash_write code, then the chunk's start address
                    // big-endian in bytes 2 to 5 and the payload length big-endian in bytes 6 and
                    // 7. Example: address 0x012340 with 256 bytes gives 00 01 23 40 01 00. Unlike
                    // the completion packet, no CRC is appended.
                    hex_buf[0] = 0x00;
                    hex_buf[1] = (byte)wifi_udp.udp_flash_write;
                    hex_buf[2] = (byte)(now_flash_addr >> 24);
                    hex_buf[3] = (byte)(now_flash_addr >> 16);
                    hex_buf[4] = (byte)(now_flash_addr >> 8);
                    hex_buf[5] = (byte)(now_flash_addr >> 0);
                    hex_buf[6] = (byte)((hex_num - 8) >> 8);
                    hex_buf[7] = (byte)((hex_num - 8) >> 0);
                }
                else
                {
                    // Counts the lines still unread, the last one included; the loop stops one
                    // short of it.
                    int left_lines = all_lines - now_lines;
                    for (i=0; i < (left_lines - 1); i++)
                    {
                        hex_one = hex_lines[now_lines];
                        now_lines++;
                        int hex_len = hex_one.Length;
                        data_len = Convert.ToByte(hex_one.Substring(1, 2), 16);
                        Console.WriteLine(hex_one);
                        if (hex_len == 11 + data_len * 2 && hex_one.Substring(7, 2) == "00")
                        {
                            if (hex_num == 8)
                            {
                                now_flash_addr = Convert.ToUInt32(hex_one.Substring(3, 4), 16);
                            }
                            else if (Convert.ToUInt32(hex_one.Substring(3, 4), 16) != ((now_flash_addr + hex_num - 8) & 0xFFFF) || hex_num + data_len > hex_buf.Length)
                            {
                                now_lines--;
                                break;
                            }
                            for (j = 0; j < data_len; j++)
                            {
                                hex_buf[hex_num++] = Convert.ToByte(hex_one.Substring(j * 2 + 9, 2), 16);
                            }
                        }
                        else if (hex_len == 44)
                        {
                            if (hex_num == 8)
                            {
                                now_flash_addr = Convert.ToUInt32(hex_one.Substring(3, 5), 16);
                            }
                            else if (Convert.ToUInt32(hex_one.Substring(3, 5), 16) != now_flash_addr + hex_num - 8)
                            {
                                now_lines--;
                                break;
                            }
                            for (j = 0; j < data_len; j++)
                            {
                                hex_buf[hex_num++] = Convert.ToByte(hex_one.Substring(j * 2 + 10, 2), 16);
                            }
                        }
                        else if (hex_len == 45)
                        {
                            if (hex_num == 8)
                            {
                                now_flash_addr = Convert.ToUInt32(hex_one.Substring(3, 6), 16);
                            }
                            else if (Convert.ToUInt32(hex_one.Substring(3, 6), 16) != now_flash_addr + hex_num - 8)
                            {
                                now_lines--;
                                break;
                            }
                            for (j = 0; j < data_len; j++)
                            {
                                hex_buf[hex_num++] = Convert.ToByte(hex_one.Substring(j * 2 + 11, 2), 16);
                            }
                        }
                    }
                    // Same header layout as in the branch above.
                    hex_buf[0] = 0x00;
                    hex_buf[1] = (byte)wifi_udp.udp_flash_write;
                    hex_buf[2] = (byte)(now_flash_addr >> 24);
                    hex_buf[3] = (byte)(now_flash_addr >> 16);
                    hex_buf[4] = (byte)(now_flash_addr >> 8);
                    hex_buf[5] = (byte)(now_flash_addr >> 0);
                    hex_buf[6] = (byte)((hex_num - 8) >> 8);
                    hex_buf[7] = (byte)((hex_num - 8) >> 0);
                }
                // Decimal, comma-separated dump of the packet, for the console only; it is not
                // what is sent.
                string Tx_Data = "";
                for (i = 0; i < hex_num; i++)
                {
                    Tx_Data = Tx_Data + hex_buf[i].ToString() + ",";
                }
                Console.WriteLine(string.Format("{0}[{1}]", hex_num, Tx_Data));
                wifi_udp.udp_client(wifi_udp.target_ip, hex_num, hex_buf);
            }
            // Adding 1 to now_lines makes the final call reach exactly 100. Example: all_lines 200
            // and now_lines 65 give 66 * 100 / 200 = 33%.
            now_percent = ((now_lines + 1) * 100) / all_lines;
            // The bar, log and label are touched only when the whole percentage changes, so a
            // chunk that adds less than 1% adds no log line.
            if (now_percent != old_percent)
            {
                DateTime now = System.DateTime.Now;
                old_percent = now_percent;

                fm.updata_rtc.Value = old_percent;
                fm.text_updata.AppendText(now.ToString() + rmResource.GetString("Completed_" + MultiLanguage.getCurrentLanguage()) +(now_percent).ToString()+"% \r\n");
                fm.lab_bfb.Text = now_percent.ToString() + "%";
            }
            // Resets wifi_udp's timeout counter after every packet, whichever branch sent it.
            wifi_udp.udp_client_timout = 0;
        }

        /// <summary>
        /// Asks for confirmation, stops sampling if it is running, locks the hex and upgrade
        /// buttons, and arms the UDP state machine in state udp_entry_ota to request OTA mode.
        /// </summary>
        public static void Start_Updata(MainForm fm)
        {
            if (MessageBox.Show(rmResource.GetString("Restart_the_device_for_program_upgrade_" + MultiLanguage.getCurrentLanguage()), rmResource.GetString("Tips_" + MultiLanguage.getCurrentLanguage()), MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                // If sampling was running, its button text and TimeSet are restored before the
                // flag is cleared.
                if(MainForm.BTN_Sample)
                {
                    fm.btn_samp.Text = rmResource.GetString("Start_Sample_" + MultiLanguage.getCurrentLanguage());
                    fm.TimeSet.Enabled = true;
                    MainForm.BTN_Sample = false;
                }

                fm.open_hex.Enabled = false;
                fm.btn_updata.Enabled = false;
                MainForm.BTN_Sample = false;
                MainForm.timout_state = false;
                // Sending starts at index 1, so Write_To_Flash never reads hex_lines[0].
                Upgrade.now_lines = 1;
                Upgrade.all_lines = Upgrade.hex_lines.Length;
                wifi_udp.udp_ota_state = wifi_udp.udp_entry_ota;
                wifi_udp.udp_ota_start = true;
                wifi_udp.udp_client_timout = 0;
                // Clears the log so that this upgrade's messages start on an empty box.
                fm.text_updata.Clear();
                DateTime now = System.DateTime.Now;
                fm.text_updata.AppendText(now.ToString() + rmResource.GetString("request_the_device_to_enter_OTA_mode_" + MultiLanguage.getCurrentLanguage()) + "\r\n");
            }
        }

        /// <summary>
        /// Tick handler for the upgrade timeout, driven by OTA_Start and OTA_State. In Reset_State
        /// it resends the request to enter OTA mode on each tick until the retry count runs out,
        /// then reports the failure and unlocks the buttons. The timeout check below runs in every
        /// state.
        /// </summary>
        public static void Updata_Timer(MainForm fm)
        {
            if (OTA_Start)
            {
                DateTime now = System.DateTime.Now;
                if(OTA_State == Upgrade.Reset_State)
                {
                    // Reset_Count values 0 through 20 each send one more request, 21 sends in all,
                    // before the failure is reported.
                    if (Reset_Count <= 20)
                    {
                        wifi_udp.Wifi_Send_BMS_Func(fm, wifi_udp.udp_entry_ota);
                        Reset_Count++;
                    }
                    else
                    {
                        fm.text_updata.AppendText(now.ToString() + rmResource.GetString("failed_to_restart_the_device_" + MultiLanguage.getCurrentLanguage()) + "\r\n");
                        OTA_Start = false;
                        fm.open_hex.Enabled = true;
                        fm.btn_updata.Enabled = true;
                    }
                }
                // This check also runs on the tick that reported a reset failure, so both messages
                // can appear together.
                if (OTA_Count >= OTA_Timout)
                {
                    fm.text_updata.AppendText(now.ToString() + rmResource.GetString("device_communication_timeout_" + MultiLanguage.getCurrentLanguage()) + "\r\n");
                    OTA_Start = false;
                    fm.open_hex.Enabled = true;
                    fm.btn_updata.Enabled = true;
                }
                // Counts ticks while OTA_Start stays true; nothing here sets it back to zero.
                OTA_Count++;
            }
        }

        /// <summary>
        /// The device acknowledged the request to enter OTA mode. Only the timeout is cleared and
        /// the step logged; udp_ota_state stays udp_entry_ota.
        /// </summary>
        public static void Accept_Reset(MainForm fm)
        {
            if (wifi_udp.udp_ota_start)
            {
                DateTime now = System.DateTime.Now;
               wifi_udp.udp_client_timout = 0;
                fm.text_updata.AppendText(now.ToString() + rmResource.GetString("enter_OTA_mode_" + MultiLanguage.getCurrentLanguage()) + "\r\n");
            }
        }
        /// <summary>
        /// The device reports that its reset is done; the state machine moves to udp_ota_mode and
        /// the log says the program space is being erased.
        /// </summary>
        public static void Accept_ResetOK(MainForm fm)
        {
            if (wifi_udp.udp_ota_start)
            {
                DateTime now = System.DateTime.Now;
                wifi_udp.udp_ota_state = wifi_udp.udp_ota_mode;
                wifi_udp.udp_client_timout = 0;
                fm.text_updata.AppendText(now.ToString() + rmResource.GetString("erase_program_space_" + MultiLanguage.getCurrentLanguage()) + "\r\n");
            }
        }
        /// <summary>
        /// Moves the state machine to udp_erase_flash and logs that the new program is being sent.
        /// </summary>
        public static void Erase_CopyFlash(MainForm fm)
        {
            if (wifi_udp.udp_ota_start)
            {
                DateTime now = System.DateTime.Now;
                wifi_udp.udp_ota_state = wifi_udp.udp_erase_flash;
                wifi_udp.udp_client_timout = 0;
                fm.text_updata.AppendText(now.ToString() + rmResource.GetString("import_new_program_" + MultiLanguage.getCurrentLanguage()) + "\r\n");
            }
        }
        /// <summary>
        /// A write reply counts only if its address equals now_flash_addr, the start of the chunk
        /// last sent; any other reply is dropped, and nothing is resent here. Write_To_Flash runs
        /// before the state is set, so now_flash_addr already holds the next chunk's address when
        /// the next reply comes.
        /// </summary>
        public static void Write_Success(MainForm fm,uint rx_flash_addr)
        {
            if ((wifi_udp.udp_ota_start) && (rx_flash_addr == now_flash_addr))
            {
                Write_To_Flash(fm);
                wifi_udp.udp_ota_state = wifi_udp.udp_flash_write;
                wifi_udp.udp_client_timout = 0;
            }
        }
        /// <summary>
        /// Aborts the upgrade: returns the state to Idle_State, unlocks the hex and upgrade
        /// buttons, and clears udp_ota_start so that later replies are ignored. now_lines stays
        /// where it stopped until Start_Updata sets it again.
        /// </summary>
        public static void Write_Failure(MainForm fm)
        {
            if (wifi_udp.udp_ota_start)
            {
                DateTime now = System.DateTime.Now;
                fm.text_updata.AppendText(now.ToString() + rmResource.GetString("failed_to_import_new_program_" + MultiLanguage.getCurrentLanguage()) + "\r\n");
                wifi_udp.udp_ota_state = Upgrade.Idle_State;
                fm.open_hex.Enabled = true;
                fm.btn_updata.Enabled = true;
                wifi_udp.udp_ota_start = false;
            }
        }
        /// <summary>
        /// The device reports that the copy is done; the state machine moves to udp_ota_complete
        /// while verification runs.
        /// </summary>
        public static void Copy_Complete(MainForm fm)
        {
            if (wifi_udp.udp_ota_start)
            {
                DateTime now = System.DateTime.Now;
                wifi_udp.udp_ota_state = wifi_udp.udp_ota_complete;
                wifi_udp.udp_client_timout = 0;
                fm.text_updata.AppendText(now.ToString() + rmResource.GetString("wait_for_the_verification_to_complete_" + MultiLanguage.getCurrentLanguage()) + "\r\n");
            }
        }
        /// <summary>
        /// Ends a successful upgrade: idle state, buttons unlocked, and udp_ota_start cleared so
        /// later replies are ignored.
        /// </summary>
        public static void Upgrade_Complete(MainForm fm)
        {
            if (wifi_udp.udp_ota_start)
            {
                DateTime now = System.DateTime.Now;
                wifi_udp.udp_ota_state = Upgrade.Idle_State;
                wifi_udp.udp_client_timout = 0;
                fm.text_updata.AppendText(now.ToString() + rmResource.GetString("upgrade_completed_" + MultiLanguage.getCurrentLanguage()) + "\r\n");
                fm.open_hex.Enabled = true;
                fm.btn_updata.Enabled = true;
                wifi_udp.udp_ota_start = false;
            }
        }
    }


}
