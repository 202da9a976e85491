/*
 * Joins libpcap capture files for a Windows Forms UI. Run first checks that every chosen file has
 * the same capture type, then asks for an output path. It then starts a BackgroundWorker, whose
 * DoWork picks one of four joiners from the action type and the IsLicensed flag. Run stores
 * _fileList and _actionType before starting the worker, which then reads them on its own thread.
 * Progress reports drive the toolstrip bar, and the completion handler shows the result in a
 * message box. IsLicensed stays false unless ValidateLicense runs after RegFileName is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PcapJoiner
{
    public class GuiMediator
    {
        
        /// <summary>
        /// Percentage for the bar; only AppendCaptures updates it, and Run resets it to zero before
        /// each job.
        /// </summary>
        public int Progress { get; set; }
        public string RegFileName { get; set; }
        public LicenseObj LicenseObj { get; set; }

        /// <summary>
        /// One worker serves every job; calling RunWorkerAsync while it is still busy throws
        /// InvalidOperationException.
        /// </summary>
        private BackgroundWorker bw = new BackgroundWorker();

        private ActionType _actionType = ActionType.Append;

        private ToolStripProgressBar _progressBar;

        private List<string> _fileList = new List<string>();

        /// <summary>
        /// Chooses between the full joiners and the packet-limited "Off" joiners in bw_DoWork.
        /// </summary>
        public bool IsLicensed = false;
        /// <summary>
        /// Packet cap used by the unlicensed joiners.
        /// </summary>
        private const int LIMIT_COUNTER = 1000;

        /// <summary>
        /// Chunk size in bytes for raw copying, both per file and for the remainder of a capture.
        /// </summary>
        private const int BUFFER_SIZE = 10000;

        public GuiMediator(ToolStripProgressBar pb)
        {
            this.LicenseObj = new LicenseObj();
                
            _progressBar = pb;

            Progress = 0;

            bw.WorkerSupportsCancellation = true;
            // ReportProgress throws unless WorkerReportsProgress is true, so this must stay set
            // for AppendCaptures.
            bw.WorkerReportsProgress = true;

            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
        }

        /// <summary>
        /// Validation and the save dialog run on the UI thread; the join itself runs on the worker.
        /// </summary>
        public void Run(ActionType type, List<string> fileList)
        {
            _fileList = fileList;
            _actionType = type;

            var valid = this.RecordsAreValid();
            if (!valid)
            {
                MessageBox.Show("Capture are not from the same type", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            var savedFile = GetSavedFileName();


            // GetSavedFileName ignores the dialog result, so an empty name is the only sign that
            // the user cancelled.
            if (savedFile == "")
                return;

            Progress = 0;

            // The output path reaches bw_DoWork as e.Argument.
            bw.RunWorkerAsync(savedFile);
        }

        void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Setting Value outside the bar's range throws; that is swallowed here.
            try
            {
            	_progressBar.Value = e.ProgressPercentage;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on the worker thread; any exception thrown by a joiner surfaces as e.Error in
        /// bw_RunWorkerCompleted instead of crashing the UI.
        /// </summary>
        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            if (_actionType == ActionType.JoinChronologicaly)
            {
                    if (IsLicensed)
                        JoinChronilogicaly(_fileList, (string)e.Argument);
                    else
                        JoinChronilogicalyOff(_fileList, (string)e.Argument);
            }

            if (_actionType == ActionType.Append)
            {
                    if (IsLicensed)
                        AppendCaptures(_fileList, (string)e.Argument);
                    else
                        AppendCapturesOff(_fileList, (string)e.Argument);
            }
        }

        void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
                MessageBox.Show("Operation was canceled");

            // An error message replaces the success message; without an error, success is always
            // shown.
            if (e.Error != null)
                MessageBox.Show(e.Error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            else
                MessageBox.Show("File Successfully saved", "Info", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        public List<string> AddCaptureFile()
        {
            var fileList = new List<string>();
            OpenFileDialog fd = new OpenFileDialog();

            fd.Filter = "libpcap (*.pcap)|*.pcap| libpcap (*.cap)|*.cap";

            fd.Multiselect = true;

            // Cancelling the dialog returns an empty list.
            if (fd.ShowDialog() == DialogResult.OK)
                fileList.AddRange(fd.FileNames);

            return fileList;
        }

        public string GetSavedFileName()
        {
            SaveFileDialog sf = new SaveFileDialog();

            sf.ShowDialog();
            return sf.FileName;
        }

        /// <summary>
        /// Copies whole files one after another into the output, in BUFFER_SIZE chunks.
        /// </summary>
        public void AppendCaptures(List<string> fileList, string savedfile)
        {
            FileStream fs;
            BinaryReader br;

            CaptureJoinerObj capJoiner = new CaptureJoinerObj(savedfile);

            int limit = fileList.Count;

            long size = 0;
            // Equals 1/limit, the share of the bar each file fills; with 4 files it is 0.25.
            double proc = 100.0 / limit/100.0;

            for (int i = 0; i < limit; i++)
            {
                fs = File.OpenRead(fileList[i]);

                br = new BinaryReader(fs);

                size = fs.Length;

                // Files after the first skip their 24-byte global header, so the output keeps only
                // the first file's header.
                if (i != 0)
                    br.BaseStream.Position = 24;

                // The step count comes from the file length: a 25000-byte file takes reads at x =
                // 0, 10000 and 20000.
                for (long x = 0; x < size; x += BUFFER_SIZE)
                {
                    capJoiner.AddBytes(br.ReadBytes(BUFFER_SIZE));

                    // The files already read plus this file's read position, scaled by proc:
                    // 100 at the end of the last file.
                    Progress = (int) ((i + (double)(br.BaseStream.Position)/size)*100*proc);
                    bw.ReportProgress(Progress);
                }

                fs.Close();
                br.Close();
            }
            
            
            capJoiner.Dispose();

        }

        /// <summary>
        /// Merges only the first two files by timestamp, under the first file's header. Each pass
        /// writes the older of the two head packets and advances that parser. Once one side is
        /// null, the other side's current packet and then its raw remaining bytes are copied until
        /// GetCaptureSegment returns an empty array.
        /// </summary>
        public void JoinChronilogicaly(List<string> fileList, string savedfile)
        {
            byte[] data = null;

            LibCapParser parser1 = new LibCapParser(fileList[0]);
            LibCapParser parser2 = new LibCapParser(fileList[1]);


            CaptureJoinerObj capJoiner = new CaptureJoinerObj(savedfile);

            capJoiner.AddCaptureHeader(fileList[0]);

            Packet first = null;
            Packet second = null;

            if (parser1.HasNext)
                first = parser1.GetNextPacket();

            if (parser2.HasNext)
                second = parser2.GetNextPacket();

            while (parser1.HasNext || parser2.HasNext)
            {
                if (first == null && second != null)
                {
                    data = second.PacketBytes.ToArray();

                    while(data.Length != 0)
                    {
                        capJoiner.AddBytes(data);
                        data = parser2.GetCaptureSegment(BUFFER_SIZE);
                    }

                    break;
                }

                if (first != null && second == null)
                {
                    data = first.PacketBytes.ToArray();

                    while (data.Length != 0)
                    {
                        capJoiner.AddBytes(data);
                        data = parser1.GetCaptureSegment(BUFFER_SIZE);
                    }

                    break;
                }

                // compare
                if (first.IsOlder(second))
                {
                    capJoiner.WritePacket(first);
                    first = parser1.GetNextPacket();
                }
                else
                {
                    capJoiner.WritePacket(second);
                    second = parser2.GetNextPacket();
                }
            }

            parser1.Dispose();
            parser2.Dispose();
            capJoiner.Dispose();

        }



        /// <summary>
        /// Compares each file's parser Type with the first file's type. The previous parser is
        /// disposed before the next one is opened, so only one stays alive at a time. An empty list
        /// returns true.
        /// </summary>
        private bool RecordsAreValid()
        {
            var parser = new LibCapParser(null);
            var captureType = LibCapParser.CaptureType.Libcap;
            bool result = true;

            for(int i=0;i < _fileList.Count;i++)
            {
                parser.Dispose();
                parser = new LibCapParser(_fileList[i]);
            
                if(i == 0)
                    captureType = parser.Type;

                if (captureType != parser.Type)
                {
                    result = false;
                    break;
                }
            }

            parser.Dispose();

            return result;
        }

        /// <summary>
        /// Reads the whole registration file and hands its bytes to LicenseObj. Any exception, such
        /// as a null or missing RegFileName, is swallowed and leaves IsLicensed unchanged.
        /// </summary>
        public void ValidateLicense()
        {
            try
            {

                FileStream fs = File.OpenRead(RegFileName);
                byte[] bytes = new byte[fs.Length];

                fs.Read(bytes, 0, bytes.Length);
                fs.Close();
                fs.Dispose();

                IsLicensed = LicenseObj.ValidateLicenseFile(bytes.ToList());
            }
            catch
            { 
            }
        }

        /// <summary>
        /// Same two-file timestamp merge as JoinChronilogicaly, but it always writes one packet at
        /// a time and counts packets per source. The loop stops only once both counters exceed
        /// LIMIT_COUNTER, so one file can give more than that while the other lags.
        /// </summary>
        public void JoinChronilogicalyOff(List<string> fileList, string savedfile)
        {
            int counter1 = 0;

            int counter2 = 0;

            LibCapParser parser1 = new LibCapParser(fileList[0]);
            LibCapParser parser2 = new LibCapParser(fileList[1]);


            CaptureJoinerObj capJoiner = new CaptureJoinerObj(savedfile);

            capJoiner.AddCaptureHeader(fileList[0]);

            Packet first = null;
            Packet second = null;

            if (parser1.HasNext)
                first = parser1.GetNextPacket();

            if (parser2.HasNext)
                second = parser2.GetNextPacket();

            while (parser1.HasNext || parser2.HasNext)
            {
                // Both counters must pass the cap; reaching it on one side alone does not stop the
                // merge.
                if (counter1 > LIMIT_COUNTER && counter2 > LIMIT_COUNTER)
                    break;

                if (first == null && second != null)
                {
                    capJoiner.WritePacket(second);
                    counter2++;
                    second = parser2.GetNextPacket();
                }
                else
                    if (first != null && second == null)
                    {
                        capJoiner.WritePacket(first);
                        counter1++;
                        first = parser1.GetNextPacket();
                    }
                    else
                    {
                        if (first.IsOlder(second))
                        {
                            capJoiner.WritePacket(first);
                            counter1++;
                            first = parser1.GetNextPacket();
                        }
                        else
                        {
                            capJoiner.WritePacket(second);
                            counter2++;
                            second = parser2.GetNextPacket();
                        }
                    }
            }

            parser1.Dispose();
            parser2.Dispose();
            capJoiner.Dispose();
        }

        /// <summary>
        /// Writes the first file's header once, then up to LIMIT_COUNTER packets from each file in
        /// list order. Three files of 5000 packets give 3000 packets. No progress is reported.
        /// </summary>
        public void AppendCapturesOff(List<string> fileList, string savedfile)
        {
            int i = 0;

            CaptureJoinerObj capJoiner = new CaptureJoinerObj(savedfile);

            LibCapParser parser = new LibCapParser(fileList[0]);

            int limit = fileList.Count;

            for (int x = 0; x < limit; x++)
            {
                parser.Dispose();
                parser = new LibCapParser(fileList[x]);

                if (x == 0)
                    capJoiner.AddCaptureHeader(fileList[0]);

                while (parser.HasNext && i < LIMIT_COUNTER)
                {
                    capJoiner.WritePacket(parser.GetNextPacket());
                    i++;
                }
                
                // Resetting the counter gives each file its own cap instead of one shared total.
                i = 0;                
            }
            
            parser.Dispose();
            capJoiner.Dispose();
        }


        /// <summary>
        /// Chooses between joining files end to end and merging two captures by packet time.
        /// </summary>
        public enum ActionType
        {
            Append,
            JoinChronologicaly
        }
    }
}
