using System;
using System.IO;
using Microsoft.VisualBasic;

namespace Lzard_TBX_NET40
{
    public partial class Form1
    {
        // Reads count bytes (and, with checksum, the checksum byte after them); false on a timeout or a wrong checksum.
        public bool ReadUSARTw_to(ref byte[] buf, int count, bool checksum = false)
        {
            int iread = 0;
            int iwant = checksum ? count + 1 : count;

            try
            {
                while (iread < iwant)
                {
                    iread += SerialPort1.Read(buf, iread, iwant - iread);
                }
            }
            catch (System.TimeoutException ex1)
            {
                return false;
            }

            return !checksum || buf[count] == Codec.ByteArrayHelpers.checksum(buf, count);
        } // **** ReadUSARTw_to


        public void send_STX()
        {
            byte[] ucmdstring = { 2 };

            SerialPort1.Write(ucmdstring, 0, 1);
        }


        public void PortClose()
        {
            if (SerialPort1.IsOpen)
            {
                SerialPort1.Close();
            }
        }


        // Reads a 1-bit BMP (rows bottom-up, padded to 4 bytes) into buf as top-down rows of bpb bytes.
        public bool convertBMP(ref byte[] buf, ref byte bpb, ref byte hL, ref int isize, string sfile, bool Invertbits)
        {
            byte[] bmp = File.ReadAllBytes(sfile);

            if (bmp.Length < 54 || bmp[0] != 'B' || bmp[1] != 'M' || BitConverter.ToInt16(bmp, 28) != 1)
            {
                return false;
            }

            int ioffset = BitConverter.ToInt32(bmp, 10);
            int iwidth = BitConverter.ToInt32(bmp, 18);
            int istride = (iwidth + 31) / 32 * 4;

            bpb = Convert.ToByte((iwidth + 7) / 8);
            hL = Convert.ToByte(BitConverter.ToInt32(bmp, 22));
            isize = bpb * hL;
            buf = new byte[isize];

            for (int y = 0; y < hL; y++)
            {
                for (int x = 0; x < bpb; x++)
                {
                    byte b = bmp[ioffset + (hL - 1 - y) * istride + x];
                    buf[y * bpb + x] = Invertbits ? (byte) ~b : b;
                }
            }

            return true;
        } // **** convertBMP


        public void cmd_OLED_Clear()
        {
            cmd_SEND("COM17", 2000, 0x60, 0x41, "OLED_Clear");
        }


        public void cmd_SPIF_CERASE()
        {
            cmd_SEND("COM3", 10000, 0x50, 0x04, "CHIP_ERASE");
        }


        // Opens the port, sends one command frame, waits for its ACK and closes the port.
        private void cmd_SEND(string sport, int itimeout, byte bcmd, byte bsub, string stitle)
        {
            var serialPort1 = SerialPort1;
            serialPort1.PortName = sport;
            serialPort1.BaudRate = 115200;
            serialPort1.WriteTimeout = 1000;
            serialPort1.ReadTimeout = itimeout;

            if (!TryOpenPort())
            {
                Interaction.MsgBox(sport + " not available !!!", MsgBoxStyle.Exclamation, stitle);
                return;
            }

            switch (SendFrame(bcmd, bsub))
            {
                case 129:
                    Interaction.MsgBox("Unable to communicate with the board !!!", MsgBoxStyle.Information, stitle);
                    break;
                case 132:
                    Interaction.MsgBox(stitle + " - no ACK !!!", MsgBoxStyle.Information, stitle);
                    break;
                case 136:
                    Interaction.MsgBox(stitle + " - NAK !!!", MsgBoxStyle.Information, stitle);
                    break;
            }

            SerialPort1.Close();
        }


        public byte SPIF_READPAGE(int addr, int size, ref byte[] buf, bool bCont)
        {
            byte bres = SPIF_PARAMS(0x01, addr, bCont, Convert.ToByte(size & 0xFF), Convert.ToByte(size / 256 & 0xFF));

            if (bres != 0)
            {
                return bres;
            }

            return ReadUSARTw_to(ref buf, size, true) ? (byte) 0 : (byte) 132;
        } // **** SPIF_READPAGE


        public byte SPIF_WRITEPAGE(int addr, int size, ref byte[] buf, bool bCont)
        {
            byte bres = SPIF_PARAMS(0x02, addr, bCont, Convert.ToByte(size & 0xFF), Convert.ToByte(size / 256 & 0xFF));

            if (bres == 0)
            {
                bres = WaitACK();
            }

            if (bres != 0)
            {
                return bres;
            }

            buf[size] = Codec.ByteArrayHelpers.checksum(buf, size);
            return WriteAndWaitACK(buf, size + 1);
        } // **** SPIF_WRITEPAGE


        public byte SPIF_BSERASE(int addr, byte bsz, bool bCont)
        {
            byte bres = SPIF_PARAMS(0x03, addr, bCont, bsz);

            return bres != 0 ? bres : WaitACK();
        } // **** SPIF_BSERASE


        // Sends the frame of a flash command (only when bCont is false), then its parameter block:
        // the address in 3 bytes, low first, the bytes of bpar, and the checksum of them all.
        private byte SPIF_PARAMS(byte bsub, int addr, bool bCont, params byte[] bpar)
        {
            if (!bCont)
            {
                byte bres = SendFrame(0x50, bsub);
                if (bres != 0)
                {
                    return bres;
                }
            }

            byte[] ucmdstring = new byte[bpar.Length + 4];
            ucmdstring[0] = Convert.ToByte(addr & 0xFF);
            ucmdstring[1] = Convert.ToByte(addr / 256 & 0xFF);
            ucmdstring[2] = Convert.ToByte(addr / 65536 & 0xFF);
            bpar.CopyTo(ucmdstring, 3);
            ucmdstring[bpar.Length + 3] = Codec.ByteArrayHelpers.checksum(ucmdstring, bpar.Length + 3);

            try
            {
                SerialPort1.Write(ucmdstring, 0, ucmdstring.Length);
            }
            catch (System.TimeoutException ex1)
            {
                return 129;
            }

            return 0;
        }


        // Writes a 4-byte command frame 0x40 0x55 bcmd bsub and waits for its ACK.
        private byte SendFrame(byte bcmd, byte bsub)
        {
            byte[] ucmdstring = { 0x40, 0x55, bcmd, bsub };

            return WriteAndWaitACK(ucmdstring, 4);
        }


        // 0 when the count bytes of buf are written and ACKed; else 129, 132 or 136 as liz_SERVEPAGE.
        private byte WriteAndWaitACK(byte[] buf, int count)
        {
            try
            {
                SerialPort1.Write(buf, 0, count);
            }
            catch (System.TimeoutException ex1)
            {
                return 129;
            }

            return WaitACK();
        }


        private byte WaitACK()
        {
            byte[] ReplyBlk = new byte[11];

            if (!ReadUSARTw_to(ref ReplyBlk, 1))
            {
                return 132;
            }

            return ReplyBlk[0] == 6 ? (byte) 0 : (byte) 136;
        }
    }
}
