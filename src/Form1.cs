using System;
using System.Windows.Forms;

namespace Lzard_TBX_NET40
{
    public partial class Form1
    {
        internal System.IO.Ports.SerialPort SerialPort1;
        internal OpenFileDialog OpenFileDialog1;
        internal SaveFileDialog SaveFileDialog1;
        internal ProgressBar ProgressBar1;
        internal Label lblAction;
        internal Label lblCOMSel;
        internal FlowLayoutPanel FlowLayoutPanel1;

        public Form1()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            SerialPort1 = new System.IO.Ports.SerialPort();
            OpenFileDialog1 = new OpenFileDialog();
            SaveFileDialog1 = new SaveFileDialog();
            ProgressBar1 = new ProgressBar { Width = 400, Visible = false };
            lblAction = new Label { Text = "Task" };
            lblCOMSel = new Label { Text = "COM3" };
            FlowLayoutPanel1 = new FlowLayoutPanel { Dock = DockStyle.Fill };

            AddButton("Browse BMP", OnBrowseBitmapClicked);
            AddButton("Show BMP at 16,48", OnShowBitmapAt16By48Clicked);
            AddButton("Show BMP at 24,56", OnShowBitmapAt24By56Clicked);
            AddButton("Slideshow", OnShowBitmapSlideshowClicked);
            AddButton("Slideshow lower", OnShowBitmapSlideshowLowerClicked);
            AddButton("Clear screen", OnClearScreenClicked);
            AddButton("Read flash to file", OnReadFlashToFileClicked);
            AddButton("Write file to flash", OnWriteFileToFlashClicked);
            AddButton("Erase blocks", OnEraseBlocksClicked);
            AddButton("Chip erase", OnChipEraseClicked);
            AddButton("Send image", OnProgramFlashFromFileClicked);
            AddButton("Fetch image", OnSaveFlashToFileClicked);
            FlowLayoutPanel1.Controls.AddRange(new Control[] { lblCOMSel, lblAction, ProgressBar1 });

            ClientSize = new System.Drawing.Size(440, 280);
            Controls.Add(FlowLayoutPanel1);
            Text = "Lzard TBX";
        }

        private void AddButton(string sText, EventHandler handler)
        {
            var button = new Button { Text = sText, Width = 200 };
            button.Click += handler;
            FlowLayoutPanel1.Controls.Add(button);
        }
    }
}
