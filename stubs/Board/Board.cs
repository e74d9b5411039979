// Stands in for the board on the serial port: no hardware, only a pseudo-terminal whose
// other end the program opens as COM3 or COM17. It keeps a 128x64 1-bit screen and one
// 256 KB memory (the SPI flash and the image store), answers the program's commands from
// what it holds and prints a line for each command it serves.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BoardStub
{
    public class Board
    {
        const byte STX = 2, ACK = 6, NAK = 0x15;
        const int PageSize = 1024;
        const uint Mark = 1; // B50: the line speed that the board sets while the port stays open

        public readonly bool[,] Screen = new bool[64, 128];
        public readonly byte[] Flash = new byte[256 * PageSize];

        readonly TextWriter log;
        int fd;
        byte mode; // the flash command whose parameter blocks follow its frame; 0 for none

        public Board(TextWriter log)
        {
            this.log = log;
            Erase(0, Flash.Length);
        }

        // Opens a pseudo-terminal, links COM3 and COM17 in folder to it and serves it on a background thread.
        public string Start(string folder)
        {
            fd = posix_openpt(2 | 0x100); // O_RDWR | O_NOCTTY
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
            {
                throw new IOException("no pseudo-terminal");
            }

            string slave = Marshal.PtrToStringAnsi(ptsname(fd));
            byte[] termios = new byte[64];
            tcgetattr(fd, termios);
            cfmakeraw(termios);
            cfsetspeed(termios, Mark);
            tcsetattr(fd, 0, termios);
            foreach (string name in new[] { "COM3", "COM17" })
            {
                string link = Path.Combine(folder, name);
                unlink(link);
                if (symlink(slave, link) != 0)
                {
                    throw new IOException("cannot link " + link);
                }
            }

            new Thread(Serve) { IsBackground = true }.Start();
            return slave;
        }

        static void Main()
        {
            var board = new Board(Console.Out);
            Console.WriteLine("board ready on " + board.Start(Environment.CurrentDirectory) + " as COM3 and COM17");
            Thread.Sleep(Timeout.Infinite);
        }

        void Serve()
        {
            while (true)
            {
                try
                {
                    ServeCommand();
                }
                catch (IOException)
                {
                    // The program closed the port: like a board that resets, forget what was half done.
                    mode = 0;
                    Thread.Sleep(20);
                }
                catch (TimeoutException)
                {
                    log.WriteLine("no answer in time: command dropped");
                    mode = 0;
                }
            }
        }

        void ServeCommand()
        {
            byte first = Read(1, -1)[0];
            if (mode == 0 && first == STX)
            {
                Transfer();
                return;
            }

            byte[] head = new[] { first }.Concat(Read(3, 2000)).ToArray();
            if (head[0] == 0x40 && head[1] == 0x55 && Frame(head[2], head[3]))
            {
                return;
            }

            if (mode == 0)
            {
                Refuse("unknown command " + BitConverter.ToString(head));
                return;
            }

            byte[] blk = head.Concat(Read(mode == 3 ? 1 : 2, 2000)).ToArray();
            int addr = blk[0] | blk[1] << 8 | blk[2] << 16;
            int size = mode == 3 ? blk[3] * 1024 : blk[3] | blk[4] << 8;
            string what = new[] { "", "read page", "write page", "block erase" }[mode];
            if (blk[blk.Length - 1] != Sum(blk, blk.Length - 1) || addr + size > Flash.Length)
            {
                Refuse($"{what} at 0x{addr:X5}, {size} bytes: wrong checksum or beyond the memory");
                return;
            }

            if (mode == 1)
            {
                Send(WithSum(Flash, addr, size));
            }
            else if (mode == 2)
            {
                Send(ACK);
                byte[] data = Read(size + 1, 2000);
                if (data[size] != Sum(data, size))
                {
                    Refuse($"{what} at 0x{addr:X5}, {size} bytes: wrong checksum");
                    return;
                }

                Array.Copy(data, 0, Flash, addr, size);
                Send(ACK);
            }
            else
            {
                Erase(addr, size);
                Send(ACK);
            }

            log.WriteLine($"{what} at 0x{addr:X5}, {size} bytes");
        }

        // Serves a command frame 0x40 0x55 cmd sub; false when there is no such command.
        bool Frame(byte cmd, byte sub)
        {
            switch (cmd << 8 | sub)
            {
                case 0x6040:
                    mode = 0;
                    ShowBitmap();
                    return true;
                case 0x6041:
                    mode = 0;
                    Array.Clear(Screen, 0, Screen.Length);
                    Send(ACK);
                    log.WriteLine("clear screen");
                    PrintScreen();
                    return true;
                case 0x5004:
                    mode = 0;
                    Erase(0, Flash.Length);
                    Send(ACK);
                    log.WriteLine($"chip erase, {Flash.Length} bytes");
                    return true;
                case 0x5001:
                case 0x5002:
                case 0x5003:
                    mode = sub;
                    Send(ACK);
                    return true;
            }

            return false;
        }

        void ShowBitmap()
        {
            Send(ACK);
            byte[] p = Read(7, 2000);
            int row = p[0], col = p[1], bpb = p[2], hL = p[3], size = p[4] | p[5] << 8;
            if (p[6] != Sum(p, 6) || size != bpb * hL || row + hL > 64 || col + bpb * 8 > 128)
            {
                Refuse($"show bitmap at {row},{col}, {bpb}x{hL} bytes: wrong checksum or off the screen");
                return;
            }

            Send(ACK);
            byte[] data = Read(size + 1, 2000);
            if (data[size] != Sum(data, size))
            {
                Refuse($"show bitmap at {row},{col}: wrong checksum");
                return;
            }

            for (int y = 0; y < hL; y++)
            {
                for (int x = 0; x < bpb * 8; x++)
                {
                    Screen[row + y, col + x] = (data[y * bpb + x / 8] >> (7 - x % 8) & 1) != 0;
                }
            }

            Send(ACK);
            log.WriteLine($"show bitmap at {row},{col}, {bpb * 8}x{hL} pixels, {size} bytes");
            PrintScreen();
        }

        // The image transfer after the program's STX: an STX for each page; a lone ACK in answer
        // fetches the page, else the answer is the page with its checksum.
        void Transfer()
        {
            for (int page = 0; page < Flash.Length / PageSize;)
            {
                int addr = page * PageSize;
                Send(STX);
                byte first = Read(1, 10000)[0];
                if (first == ACK && !Wait(50))
                {
                    Send(WithSum(Flash, addr, PageSize));
                    log.WriteLine($"image page {page} sent from 0x{addr:X5}, {PageSize} bytes");
                    page++;
                    continue;
                }

                byte[] data = new[] { first }.Concat(Read(PageSize, 2000)).ToArray();
                if (data[PageSize] != Sum(data, PageSize))
                {
                    Refuse($"image page {page}: wrong checksum");
                    continue;
                }

                Array.Copy(data, 0, Flash, addr, PageSize);
                Send(ACK);
                log.WriteLine($"image page {page} stored at 0x{addr:X5}, {PageSize} bytes");
                page++;
            }
        }

        void Erase(int addr, int size)
        {
            for (int i = addr; i < addr + size; i++)
            {
                Flash[i] = 0xFF;
            }
        }

        void Refuse(string what)
        {
            log.WriteLine(what + ": NAK");
            Send(NAK);
        }

        void PrintScreen()
        {
            var text = new StringBuilder();
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    text.Append(Screen[y, x] ? '#' : '.');
                }

                text.AppendLine();
            }

            log.Write(text);
        }

        static byte Sum(byte[] buf, int size)
        {
            int sum = 0;
            for (int i = 0; i < size; i++)
            {
                sum += buf[i];
            }

            return (byte) sum;
        }

        static byte[] WithSum(byte[] buf, int start, int size)
        {
            byte[] data = new byte[size + 1];
            Array.Copy(buf, start, data, 0, size);
            data[size] = Sum(data, size);
            return data;
        }

        // Waits up to timeout ms (-1: for ever) for input; true when there is some, or the port was closed.
        bool Wait(int timeout)
        {
            var pfd = new PollFd { fd = fd, events = 1 }; // POLLIN
            int r;
            while ((r = poll(ref pfd, 1, timeout)) < 0 && Marshal.GetLastWin32Error() == 4) // EINTR
            {
            }

            return r > 0;
        }

        byte[] Read(int count, int timeout)
        {
            byte[] buf = new byte[count];
            byte[] part = new byte[count];
            for (int got = 0; got < count;)
            {
                if (!Wait(timeout))
                {
                    throw new TimeoutException();
                }

                if (OpenedAgain())
                {
                    throw new IOException("port opened again");
                }

                int n = read(fd, part, (IntPtr) (count - got));
                if (n < 0 && Marshal.GetLastWin32Error() == 4)
                {
                    continue;
                }

                if (n <= 0)
                {
                    throw new IOException("port closed");
                }

                Array.Copy(part, 0, buf, got, n);
                got += n;
            }

            return buf;
        }

        // Mono sets the line's speed each time it opens the port: a speed other than the mark tells
        // that the port was closed and opened again, even where the close went by too fast to read EIO.
        bool OpenedAgain()
        {
            byte[] termios = new byte[64];
            tcgetattr(fd, termios);
            if (cfgetispeed(termios) == Mark)
            {
                return false;
            }

            cfsetspeed(termios, Mark);
            tcsetattr(fd, 0, termios);
            return true;
        }

        void Send(params byte[] data)
        {
            if (write(fd, data, (IntPtr) data.Length) != data.Length)
            {
                throw new IOException("port closed");
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd
        {
            public int fd;
            public short events, revents;
        }

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] static extern int cfsetspeed(byte[] termios, uint speed);
        [DllImport("libc")] static extern uint cfgetispeed(byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] static extern int symlink(string target, string link);
        [DllImport("libc")] static extern int unlink(string path);
        [DllImport("libc", SetLastError = true)] static extern int poll(ref PollFd fds, uint count, int timeout);
        [DllImport("libc", SetLastError = true)] static extern int read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern int write(int fd, byte[] buf, IntPtr count);
    }
}
