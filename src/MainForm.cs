/*
 * Main window whose menu adds capture file names to a list box, runs an append or a chronological
 * join over the listed files in their shown order, or picks a licence file to check. All of that
 * work goes through one GuiMediator, which is built in the constructor around the status-bar
 * progress bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace PcapJoiner
{
    public class MainForm : Form
    {
        private ListBox _fileListBox = new ListBox();
        private ToolStripProgressBar _progressBar = new ToolStripProgressBar();
        private GuiMediator _mediator;

        public MainForm()
        {
            Text = "PcapJoiner";
            Width = 600;
            _mediator = new GuiMediator(_progressBar);

            MenuStrip menu = new MenuStrip();
            menu.Items.Add("Add files", null, (s, e) => _fileListBox.Items.AddRange(_mediator.AddCaptureFile().ToArray()));
            menu.Items.Add("Append", null, (s, e) => _mediator.Run(GuiMediator.ActionType.Append, FileList()));
            menu.Items.Add("Join chronologically", null, (s, e) => _mediator.Run(GuiMediator.ActionType.JoinChronologicaly, FileList()));
            menu.Items.Add("Register", null, Register);

            StatusStrip status = new StatusStrip();
            status.Items.Add(_progressBar);

            // The Fill list box is added before the menu and status strip, so those dock to their
            // edges first and the list takes only the space left between them.
            _fileListBox.Dock = DockStyle.Fill;
            Controls.Add(_fileListBox);
            Controls.Add(menu);
            Controls.Add(status);
        }

        private List<string> FileList()
        {
            return _fileListBox.Items.Cast<string>().ToList();
        }

        private void Register(object sender, EventArgs e)
        {
            OpenFileDialog fd = new OpenFileDialog();

            if (fd.ShowDialog() != DialogResult.OK)
                return;

            // RegFileName must be set before ValidateLicense runs, and IsLicensed is only read
            // after that call.
            _mediator.RegFileName = fd.FileName;
            _mediator.ValidateLicense();

            if (_mediator.IsLicensed)
                MessageBox.Show("The licence was accepted", "Info", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            else
                MessageBox.Show("The licence was not accepted", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
    }
}
