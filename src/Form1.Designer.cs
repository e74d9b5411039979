using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using App.Cryptography;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic;

namespace Lzard_TBX_NET40
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public byte liz_SERVEPAGE(int isize, ref byte[] buf)
        {
            byte[] replyblk = new byte[11];

            buf[isize] = Codec.ByteArrayHelpers.checksum(buf, isize);

            if (ReadUSARTw_to(ref replyblk, 1))
            {
                if (replyblk[0] == 2)
                {
                    try
                    {
                        SerialPort1.Write(buf, 0, isize + 1);
                    }
                    catch (System.TimeoutException ex1)
                    {
                        return 129;
                    }


                    if (ReadUSARTw_to(ref replyblk, 1))
                    {
                        if (replyblk[0] == 6)
                        {
                            return 0;
                        }

                        return 136;
                    }

                    return 132;
                }

                return 136;
            }

            return 132;
        } // **** LIZ_SERVEPAGE



        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public byte liz_GETPAGE(int isize, ref byte[] buf)
        {
            byte[] replyblk = new byte[11];

            if (ReadUSARTw_to(ref replyblk, 1))
            {
                if (replyblk[0] == 2)
                {
                    replyblk[0] = 6;

                    try
                    {
                        SerialPort1.Write(replyblk, 0, 1);
                    }
                    catch (System.TimeoutException ex1)
                    {
                        return 129;
                    }


                    if (ReadUSARTw_to(ref buf, isize, true))
                    {
                        return 0;
                    }

                    return 132;
                }

                return 136;
            }

            return 132;
        } // **** LIZ_GETPAGE


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnBrowseBitmapClicked(object e, EventArgs o)
        {
            OpenFileDialog1.Filter = "BMP files(*.bmp)|*.bmp";
            OpenFileDialog1.FileName = "";

            var result = OpenFileDialog1.ShowDialog();
            if (result != DialogResult.OK)
            {
                return;
            }

            OpenFileDialog1.InitialDirectory = "";

            cmd_OLED_SHOWBMP(OpenFileDialog1.FileName, 0, 0);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void cmd_OLED_SHOWBMP(string sfile, byte brow, byte bcol, bool Invertbits = true)
        {
            byte bpb = 0;
            byte hL = 0;
            int isize = 0;

            var serialPort1 = SerialPort1;
            serialPort1.PortName = "COM17";
            serialPort1.BaudRate = 115200;
            serialPort1.WriteTimeout = 1000;
            serialPort1.ReadTimeout = 2000;

            byte[] ucmdstring = new byte[11];
            byte[] buf;
            byte[] ReplyBlk = new byte[11];


            buf = new byte[1];
            if (convertBMP(ref buf, ref bpb, ref hL, ref isize, sfile, Invertbits))
            {
                buf = (byte[]) Utils.CopyArray((Array) buf, new byte[isize + 1]);
                buf[isize] = Codec.ByteArrayHelpers.checksum(buf, isize);
            }
            else
            {
                Interaction.MsgBox("Not convert *.BMP file to RAM", MsgBoxStyle.Information, StringTable.BKI4HGejX(27828));
                SerialPort1.Close();
                return;
            }

            if (!TryOpenPort())
            {
                Interaction.MsgBox("COM17 not available !!!", MsgBoxStyle.Exclamation, "OLED_show.bmp");
                return;
            }

            ucmdstring[0] = 0x40;
            ucmdstring[1] = 0x55;
            ucmdstring[2] = 0x60;
            ucmdstring[3] = 0x40;

            try
            {
                SerialPort1.Write(ucmdstring, 0, 4);
            }
            catch (System.TimeoutException ex1)
            {
                Interaction.MsgBox("Unable to communicate with the OLED Display !!!", MsgBoxStyle.Information, "OLED_show.bmp");
            }


            if (ReadUSARTw_to(ref ReplyBlk, 1))
            {
                if (ReplyBlk[0] == 6)
                {
                    ucmdstring[0] = brow;
                    ucmdstring[1] = bcol;
                    ucmdstring[2] = bpb;
                    ucmdstring[3] = hL;

                    ucmdstring[4] = Convert.ToByte(isize & 0xFF);
                    ucmdstring[5] = Convert.ToByte(isize / 256 & 0xFF);
                    ucmdstring[6] = Codec.ByteArrayHelpers.checksum(ucmdstring, 6);

                    try
                    {
                        SerialPort1.Write(ucmdstring, 0, 7);
                    }
                    catch (System.TimeoutException ex1)
                    {
                        Interaction.MsgBox("Bad response on OLED_show.bmp !!!", MsgBoxStyle.Information, "OLED_show.bmp");
                    }


                    if (ReadUSARTw_to(ref ReplyBlk, 1))
                    {
                        if (ReplyBlk[0] == 6)
                        {
                            try
                            {
                                SerialPort1.Write(buf, 0, isize + 1);
                            }
                            catch (System.TimeoutException ex1)
                            {
                                Interaction.MsgBox("Bad response on OLED_show.bmp 2 !!!", MsgBoxStyle.Information, "OLED_show.bmp");
                            }


                            if (ReadUSARTw_to(ref ReplyBlk, 1))
                            {
                                if (ReplyBlk[0] != 6)
                                {
                                    Interaction.MsgBox("OLED_show.bmp - NAK !!!", MsgBoxStyle.Information, "OLED_show.bmp");
                                }
                            }
                            else
                            {
                                Interaction.MsgBox("OLED_show.bmp - no read !!!", MsgBoxStyle.Information, "OLED_show.bmp");
                            }
                        }
                        else
                        {
                            Interaction.MsgBox("OLED_show.bmp - no response 3 !!!", MsgBoxStyle.Information, "OLED_show.bmp");
                        }
                    }
                    else
                    {
                        Interaction.MsgBox("OLED_show.bmp - no ACK !!!", MsgBoxStyle.Information, "OLED_show.bmp");
                    }
                }
                else
                {
                    Interaction.MsgBox("OLED_show.bmp - bad response !!!", MsgBoxStyle.Information, "OLED_show.bmp");
                }
            }
            else
            {
                Interaction.MsgBox("OLED_show.bmp - bad read !!!", MsgBoxStyle.Information, "OLED_show.bmp");
            }

            SerialPort1.Close();
        } // **** cmd_OLED_SHOWBMP


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnReadFlashToFileClicked(object e, EventArgs o)
        {
            var serialPort1 = SerialPort1;
            serialPort1.PortName = "COM17";
            serialPort1.BaudRate = 115200;
            serialPort1.WriteTimeout = 1000;
            serialPort1.ReadTimeout = 2000;

            bool bCont;
            int iPagesize, iPages;
            byte[] buf;
            FileStream binfile;
            var start = DateAndTime.TimeOfDay;


            iPagesize = 1024;
            iPages = (int) Math.Round(262144d / iPagesize);
            buf = new byte[iPagesize + 1];

            if (!TryOpenPort())
            {
                Interaction.MsgBox("Serial Port not available !!!", MsgBoxStyle.Exclamation, "Read SPI_FLASH");
                return;
            }


            binfile = new FileStream(Application.StartupPath + "\\DB131DB.bin", FileMode.Create);


            for (int i = 0, loopTo = iPages - 1; i <= loopTo; i++)
            {
                if (i == 0)
                {
                    bCont = false;
                }
                else
                {
                    bCont = true;
                }

                if (SPIF_READPAGE(i * iPagesize, iPagesize, ref buf, bCont) != 0)
                {
                    Interaction.MsgBox("Unable to CMD_READPAGE in " + Conversion.Hex(i * iPagesize), MsgBoxStyle.Exclamation, "Read SPI_FLASH");
                    break;
                }

                binfile.Write(buf, 0, iPagesize);
            }


            binfile.Close();
            SerialPort1.Close();

            var finish = DateAndTime.TimeOfDay;
            Interaction.MsgBox("Process finished in " + Conversions.ToString(DateAndTime.DateDiff(DateInterval.Second, start, finish, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1)) + " second", MsgBoxStyle.Information, "Read SPI_FLASH");
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnChipEraseClicked(object e, EventArgs o)
        {
            cmd_SPIF_CERASE();
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnWriteFileToFlashClicked(object e, EventArgs o)
        {
            OpenFileDialog1.Filter = "BIN files(*.bin)|*.bin";
            OpenFileDialog1.FileName = "";

            var result = OpenFileDialog1.ShowDialog();
            if (result != DialogResult.OK)
            {
                return;
            }

            OpenFileDialog1.InitialDirectory = "";

            var serialPort1 = SerialPort1;
            serialPort1.PortName = "COM3";
            serialPort1.BaudRate = 115200;
            serialPort1.WriteTimeout = 1000;
            serialPort1.ReadTimeout = 2000;

            bool bCont;
            int iPagesize, iPages;
            byte[] buf;
            FileStream binfile;
            var start = DateAndTime.TimeOfDay;


            iPagesize = 1024;
            iPages = (int) Math.Round(262144d / iPagesize);
            buf = new byte[iPagesize + 1];

            if (!TryOpenPort())
            {
                Interaction.MsgBox("Serial Port not available !!!", MsgBoxStyle.Exclamation, "SD_WRITE");
                return;
            }


            binfile = new FileStream(OpenFileDialog1.FileName, FileMode.Open);


            for (int i = 0, loopTo = iPages - 1; i <= loopTo; i++)
            {
                if (i == 0)
                {
                    bCont = false;
                }
                else
                {
                    bCont = true;
                }

                binfile.Read(buf, 0, iPagesize);
                if (SPIF_WRITEPAGE(i * iPagesize, iPagesize, ref buf, bCont) != 0)
                {
                    Interaction.MsgBox("Unable to CMD_WRITEPAGE in " + Conversion.Hex(i * iPagesize), MsgBoxStyle.Exclamation, "Write SPI_FLASH");
                    break;
                }
            }


            binfile.Close();
            SerialPort1.Close();

            var finish = DateAndTime.TimeOfDay;
            Interaction.MsgBox("Process finished in " + Conversions.ToString(DateAndTime.DateDiff(DateInterval.Second, start, finish, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1)) + " second", MsgBoxStyle.Information, "Write SPI_FLASH");
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnClearScreenClicked(object e, EventArgs o)
        {
            cmd_OLED_Clear();
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnEraseBlocksClicked(object e, EventArgs o)
        {
            bool bCont;

            var withBlock = SerialPort1;
            withBlock.PortName = "COM3";
            withBlock.BaudRate = 115200;
            withBlock.WriteTimeout = 1000;
            withBlock.ReadTimeout = 2000;

            int ibl;
            byte ibsz;
            var start = DateAndTime.TimeOfDay;

            ibsz = 4;

            if (!TryOpenPort())
            {
                Interaction.MsgBox("Serial Port not available !!!", MsgBoxStyle.Exclamation, "BULK_ERASE");
                return;
            }


            for (ibl = 0; ibl <= 1; ibl++)
            {
                if (ibl == 0)
                {
                    bCont = false;
                }
                else
                {
                    bCont = true;
                }

                if (SPIF_BSERASE(ibl * ibsz * 1024, ibsz, bCont) != 0)
                {
                    Interaction.MsgBox("Not SPIF_BSERASE at " + Conversion.Hex(ibl * ibsz * 1024), MsgBoxStyle.Exclamation, "BULK_ERASE");
                    break;
                }
            }

            SerialPort1.Close();

            var finish = DateAndTime.TimeOfDay;
            Interaction.MsgBox("Process finished in " + Conversions.ToString(DateAndTime.DateDiff(DateInterval.Second, start, finish, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1)) + " second", MsgBoxStyle.Information, "BULK_ERASE");
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnProgramFlashFromFileClicked(object e, EventArgs o)
        {
            PortClose();

            var serialPort1 = SerialPort1;
            serialPort1.PortName = lblCOMSel.Text;
            serialPort1.BaudRate = 115200;
            serialPort1.WriteTimeout = 1000;
            serialPort1.ReadTimeout = 5000;

            OpenFileDialog1.Filter = "Memory Streamer files(*.img)|*.img";
            OpenFileDialog1.FileName = "";

            var result = OpenFileDialog1.ShowDialog();
            if (result != DialogResult.OK)
            {
                return;
            }

            OpenFileDialog1.InitialDirectory = "";


            if (FileSystem.FileLen(OpenFileDialog1.FileName) / 1024d != 256d)
            {
                Interaction.MsgBox("File lenght is different than 262144 bytes !!!", MsgBoxStyle.Exclamation, "SaveImage");
                return;
            }


            if (CipherHelper.img_CHECKPAGE(OpenFileDialog1.FileName))
            {
                Interaction.MsgBox("File already exists in SD Card !!!", MsgBoxStyle.Exclamation, "SaveImage");
                return;
            }


            int iPagesize, iPages;
            byte[] buf;
            FileStream binfile;
            int i;
            bool bFailed = false;
            var start = DateAndTime.TimeOfDay;

            iPagesize = 1024;
            iPages = (int) Math.Round(FileSystem.FileLen(OpenFileDialog1.FileName) / (double) iPagesize);
            buf = new byte[iPagesize + 1];

            if (!TryOpenPort())
            {
                Interaction.MsgBox("Serial Port not available !!!", MsgBoxStyle.Exclamation, "SD_WRITE");
                return;
            }


            binfile = new FileStream(OpenFileDialog1.FileName, FileMode.Open);

            {
                var withBlock1 = ProgressBar1;
                withBlock1.Maximum = iPages - 1;
                withBlock1.Value = 0;
                withBlock1.Visible = true;
            }

            lblAction.Text = "Writing all";
            Enabled = false;


            for (i = 0; i <= iPages - 1; i++)
            {
                binfile.Read(buf, 0, iPagesize);

                if (i == 0)
                {
                    send_STX();
                }

                if (liz_SERVEPAGE(iPagesize, ref buf) != 0)
                {
                    Interaction.MsgBox("Unable to CMD_SERVEPAGE in " + Conversion.Hex(i * iPagesize), MsgBoxStyle.Exclamation, "SaveImage");
                    bFailed = true;
                    break;
                }

                {
                    var withBlock2 = ProgressBar1;
                    withBlock2.Value = i;
                }
            }


            if (!bFailed)
            {
                int iRed = Convert.ToInt16(Interaction.GetSetting("Lizard_ASMTBX", "File", "Count", StringTable.BKI4HGejX(30118)));
                int iRed2 = Convert.ToInt16(Interaction.GetSetting("Lizard_ASMTBX", "File", "Count", StringTable.BKI4HGejX(30186)));

                try
                {
                    Interaction.SaveSetting("Lizard_ASMTBX", "File", "Count", Conversions.ToString(iRed2 + 1));
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex1 = ex;
                    ProjectData.ClearProjectError();
                }
            }

            ProgressBar1.Value = 0;
            ProgressBar1.Visible = false;
            lblAction.Text = "Task";
            Enabled = true;


            binfile.Close();
            SerialPort1.Close();

            var finish = DateAndTime.TimeOfDay;
            Interaction.MsgBox("Process finished in " + Conversions.ToString(DateAndTime.DateDiff(DateInterval.Second, start, finish, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1)) + " second", MsgBoxStyle.Information, "SaveImage");
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool TryOpenPort()
        {
            try
            {
                SerialPort1.Open();
                return true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
                return false;
            }
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnSaveFlashToFileClicked(object e, EventArgs o)
        {
            PortClose();

            var serialPort1 = SerialPort1;
            serialPort1.PortName = lblCOMSel.Text;
            serialPort1.BaudRate = 115200;
            serialPort1.WriteTimeout = 1000;
            serialPort1.ReadTimeout = 5000;

            SaveFileDialog1.CreatePrompt = false;
            SaveFileDialog1.OverwritePrompt = true;
            SaveFileDialog1.FileName = StringTable.BKI4HGejX(30358);
            SaveFileDialog1.DefaultExt = StringTable.BKI4HGejX(30374);
            SaveFileDialog1.Filter = StringTable.BKI4HGejX(30384);

            var result = SaveFileDialog1.ShowDialog();
            if (result != DialogResult.OK)
            {
                return;
            }

            int iPagesize, iPages;
            byte[] buf;
            FileStream binfile;
            var start = DateAndTime.TimeOfDay;

            iPagesize = 1024;
            iPages = (int) Math.Round(262144d / iPagesize);
            buf = new byte[iPagesize + 1];

            if (!TryOpenPort())
            {
                Interaction.MsgBox(StringTable.BKI4HGejX(30434), MsgBoxStyle.Exclamation, StringTable.BKI4HGejX(30520));
                return;
            }


            binfile = new FileStream(SaveFileDialog1.FileName, FileMode.Create);


            for (int i = 0, loopTo = iPages - 1; i <= loopTo; i++)
            {
                if (i == 0)
                {
                    send_STX();
                }

                if (liz_GETPAGE(iPagesize, ref buf) != 0)
                {
                    Interaction.MsgBox(StringTable.BKI4HGejX(30536) + Conversion.Hex(i * iPagesize), MsgBoxStyle.Exclamation, StringTable.BKI4HGejX(30592));
                    break;
                }

                binfile.Write(buf, 0, iPagesize);
            }


            binfile.Close();
            SerialPort1.Close();

            var finish = DateAndTime.TimeOfDay;
            Interaction.MsgBox(StringTable.BKI4HGejX(30608) + Conversions.ToString(DateAndTime.DateDiff(DateInterval.Second, start, finish, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1)) + StringTable.BKI4HGejX(30652), MsgBoxStyle.Information, StringTable.BKI4HGejX(30666));
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnShowBitmapAt24By56Clicked(object e, EventArgs o)
        {
            OpenFileDialog1.Filter = StringTable.BKI4HGejX(30698);
            OpenFileDialog1.FileName = "";

            var result = OpenFileDialog1.ShowDialog();
            if (result != DialogResult.OK)
            {
                return;
            }

            OpenFileDialog1.InitialDirectory = "";

            cmd_OLED_SHOWBMP(OpenFileDialog1.FileName, 24, 56);
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnShowBitmapAt16By48Clicked(object e, EventArgs o)
        {
            OpenFileDialog1.Filter = "BMP files(*.bmp)|*.bmp";
            OpenFileDialog1.FileName = "";

            var result = OpenFileDialog1.ShowDialog();
            if (result != DialogResult.OK)
            {
                return;
            }

            OpenFileDialog1.InitialDirectory = "";

            cmd_OLED_SHOWBMP(OpenFileDialog1.FileName, 16, 48);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        private void OnShowBitmapSlideshowClicked(object e, EventArgs o)
        {
            string sfdir = FileSystem.Dir(Application.StartupPath + "\\Ambiente\\", FileAttribute.Archive);

            while (Operators.CompareString(sfdir, "", false) != 0)
            {
                cmd_OLED_SHOWBMP(Application.StartupPath + "\\Ambiente\\" + sfdir, 16, 48);
                if (Interaction.MsgBox("Click Cancel to STOP", MsgBoxStyle.OkCancel | MsgBoxStyle.Information, "Show fullscreen images") == MsgBoxResult.Cancel)
                {
                    return;
                }

                sfdir = FileSystem.Dir();
            }
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        private void OnShowBitmapSlideshowLowerClicked(object e, EventArgs o)
        {
            string sfdir = FileSystem.Dir(Application.StartupPath + "\\Ambiente2\\", FileAttribute.Archive);

            while (Operators.CompareString(sfdir, "", false) != 0)
            {
                cmd_OLED_SHOWBMP(Application.StartupPath + "\\Ambiente2\\" + sfdir, 24, 56);
                if (Interaction.MsgBox("Click Cancel to STOP", MsgBoxStyle.OkCancel | MsgBoxStyle.Information, "Show fullscreen images") == MsgBoxResult.Cancel)
                {
                    return;
                }

                sfdir = FileSystem.Dir();
            }
        }
    }
}
