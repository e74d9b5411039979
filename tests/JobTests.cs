using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Cryptography;
using BoardStub;
using Lzard_TBX_NET40;
using Xunit;

// Forms under Mono are not safe to make on two threads at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class BoardFixture
{
    public readonly Board Board = new Board(TextWriter.Null);

    public BoardFixture()
    {
        // The program opens its ports (COM3, COM17) in the working folder, where the board links them.
        Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        Board.Start(Environment.CurrentDirectory);
    }
}

public class JobTests : IClassFixture<BoardFixture>
{
    readonly Board board;
    readonly Form1 form = new Form1();

    public JobTests(BoardFixture fixture)
    {
        board = fixture.Board;
    }

    // A 1-bit BMP of the given top-down rows, written bottom-up with each row padded to 4 bytes.
    internal static string WriteBmp(int width, params byte[][] rows)
    {
        int stride = (width + 31) / 32 * 4;
        byte[] bmp = new byte[62 + stride * rows.Length];
        bmp[0] = (byte) 'B';
        bmp[1] = (byte) 'M';
        BitConverter.GetBytes(62).CopyTo(bmp, 10);
        BitConverter.GetBytes(40).CopyTo(bmp, 14);
        BitConverter.GetBytes(width).CopyTo(bmp, 18);
        BitConverter.GetBytes(rows.Length).CopyTo(bmp, 22);
        bmp[26] = 1;
        bmp[28] = 1;
        for (int y = 0; y < rows.Length; y++)
        {
            rows[y].CopyTo(bmp, 62 + (rows.Length - 1 - y) * stride);
        }

        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, bmp);
        return file;
    }

    // Opens the port as the flash and image handlers set it up.
    void OpenPort(string name, int readTimeout)
    {
        form.SerialPort1.PortName = name;
        form.SerialPort1.BaudRate = 115200;
        form.SerialPort1.WriteTimeout = 1000;
        form.SerialPort1.ReadTimeout = readTimeout;
        form.SerialPort1.Open();
    }

    // Runs a job that says what failed in a MsgBox; one that opens is closed, and fails the test.
    static void WithoutMsgBox(Action job)
    {
        bool shown = false;
        using (var timer = new Timer { Interval = 500 })
        {
            timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().ToList().ForEach(box =>
            {
                shown = true;
                box.Close();
            });
            timer.Start();
            job();
        }

        Assert.False(shown, "the job said in a MsgBox that it failed");
    }

    [Fact]
    public void ShowBitmapDrawsItInvertedAtItsPlace()
    {
        byte[][] rows = { new byte[] { 0xF0, 0x0F }, new byte[] { 0x81, 0x7E } };
        WithoutMsgBox(() => form.cmd_OLED_SHOWBMP(WriteBmp(16, rows), 16, 48));

        for (int y = 0; y < 2; y++)
        {
            for (int x = 0; x < 16; x++)
            {
                Assert.Equal((rows[y][x / 8] >> (7 - x % 8) & 1) == 0, board.Screen[16 + y, 48 + x]);
            }
        }
    }

    [Fact]
    public void ClearScreenBlanksIt()
    {
        WithoutMsgBox(() => form.cmd_OLED_SHOWBMP(WriteBmp(8, new byte[] { 0 }), 0, 0));
        Assert.True(board.Screen[0, 0]);

        WithoutMsgBox(form.cmd_OLED_Clear);
        Assert.DoesNotContain(true, board.Screen.Cast<bool>());
    }

    [Fact]
    public void WrittenFlashPagesReadBack()
    {
        byte[] data = new byte[3 * 1024];
        new Random().NextBytes(data);
        byte[] buf = new byte[1025];

        OpenPort("COM3", 2000);
        for (int i = 0; i < 3; i++)
        {
            Array.Copy(data, i * 1024, buf, 0, 1024);
            Assert.Equal(0, form.SPIF_WRITEPAGE(i * 1024, 1024, ref buf, i != 0));
        }

        form.PortClose();
        OpenPort("COM17", 2000);
        for (int i = 0; i < 3; i++)
        {
            Assert.Equal(0, form.SPIF_READPAGE(i * 1024, 1024, ref buf, i != 0));
            Assert.Equal(data.Skip(i * 1024).Take(1024), buf.Take(1024));
        }

        form.PortClose();
    }

    [Fact]
    public void EraseBlocksThenChip()
    {
        Array.Clear(board.Flash, 0, 12 * 1024);

        OpenPort("COM3", 2000);
        for (int ibl = 0; ibl <= 1; ibl++)
        {
            Assert.Equal(0, form.SPIF_BSERASE(ibl * 4 * 1024, 4, ibl != 0));
        }

        form.PortClose();
        Assert.True(board.Flash.Take(8 * 1024).All(b => b == 0xFF));
        Assert.True(board.Flash.Skip(8 * 1024).Take(4 * 1024).All(b => b == 0));

        WithoutMsgBox(form.cmd_SPIF_CERASE);
        Assert.True(board.Flash.All(b => b == 0xFF));
    }

    [Fact]
    public void SentImageFetchesBack()
    {
        byte[] image = new byte[262144];
        new Random().NextBytes(image);
        byte[] buf = new byte[1025];
        var fetched = new MemoryStream();

        OpenPort(form.lblCOMSel.Text, 5000);
        form.send_STX();
        for (int i = 0; i < 256; i++)
        {
            Array.Copy(image, i * 1024, buf, 0, 1024);
            Assert.Equal(0, form.liz_SERVEPAGE(1024, ref buf));
        }

        form.send_STX();
        for (int i = 0; i < 256; i++)
        {
            Assert.Equal(0, form.liz_GETPAGE(1024, ref buf));
            fetched.Write(buf, 0, 1024);
        }

        form.PortClose();
        Assert.Equal(image, fetched.ToArray());
    }

    [Fact]
    public void RefusedShortOrSilentAnswersFail()
    {
        byte[] buf = new byte[1025];

        OpenPort("COM3", 300);
        Assert.Equal(136, form.SPIF_WRITEPAGE(262144, 1024, ref buf, false)); // beyond the memory: NAK
        Assert.False(form.ReadUSARTw_to(ref buf, 1)); // the board says nothing unasked
        form.PortClose();

        // A page read one byte short takes a data byte for its checksum, which is refused.
        for (int i = 0; i < 1024; i++)
        {
            board.Flash[i] = 1;
        }

        OpenPort(form.lblCOMSel.Text, 300);
        form.send_STX();
        Assert.Equal(132, form.liz_GETPAGE(1023, ref buf));
        form.PortClose();
    }
}

public class RuleTests
{
    [Fact]
    public void ConvertBmpGivesTopDownRowsOrRefuses()
    {
        var form = new Form1();
        string file = JobTests.WriteBmp(12, new byte[] { 0x12, 0x30 }, new byte[] { 0xAB, 0xC0 }, new byte[] { 0xFF, 0x00 });
        byte[] buf = null;
        byte bpb = 0, hL = 0;
        int isize = 0;

        Assert.True(form.convertBMP(ref buf, ref bpb, ref hL, ref isize, file, false));
        Assert.Equal(new byte[] { 0x12, 0x30, 0xAB, 0xC0, 0xFF, 0x00 }, buf);
        Assert.Equal(new[] { 2, 3, 6 }, new[] { bpb, hL, isize });
        Assert.True(form.convertBMP(ref buf, ref bpb, ref hL, ref isize, file, true));
        Assert.Equal(new byte[] { 0xED, 0xCF, 0x54, 0x3F, 0x00, 0xFF }, buf);

        byte[] bmp = File.ReadAllBytes(file);
        bmp[28] = 24;
        File.WriteAllBytes(file, bmp);
        Assert.False(form.convertBMP(ref buf, ref bpb, ref hL, ref isize, file, true));
    }

    [Fact]
    public void AnImageIsSentOnce()
    {
        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, Guid.NewGuid().ToByteArray());

        Assert.False(CipherHelper.img_CHECKPAGE(file));
        Assert.True(CipherHelper.img_CHECKPAGE(file));
    }
}
