/*
 * Lets the user pick JPEG files, singly or as a whole folder, and shrinks each one in place on a
 * BackgroundWorker. btnBrowse_Click fills m_filenames, and btnStart_Click checks the text boxes
 * and packs their values into a WorkerUIData. That object is handed to the worker, where SaveFiles
 * runs SaveFile on each path and raises progress. RunWorkerCompleted gets the same object back
 * through e.Result and reports how many files were rewritten. The Start button is kept disabled
 * while a run is busy and is enabled again when the run ends.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;              
using System.IO;
using Microsoft.Win32;

namespace PictureShrinker
{  
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Written on the UI thread by btnBrowse_Click and read by SaveFiles on the worker thread
        /// while a run is going.
        /// </summary>
        string[] m_filenames;
        /// <summary>
        /// Not created here; the constructor fetches it from the resources by the key
        /// bkWorkerThread.
        /// </summary>
        System.ComponentModel.BackgroundWorker backgroundWorker;
        /// <summary>
        /// These defaults fill the boxes on load, and again when the user accepts defaults after
        /// input that fails validation.
        /// </summary>
        private string DefaultWidth = "1200";
        private string DefaultHeight = "800";
        private string DefaultQuality = "95";
        
        public MainWindow()
        {
            // Must run before the resource lookup below, so that the window's resources are loaded
            // when the worker is fetched by key.
            this.InitializeComponent();

            // Insert code required on object creation below this point.
            backgroundWorker = (System.ComponentModel.BackgroundWorker)this.FindResource("bkWorkerThread");
        }
      
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            int nCount = 0;
            if (rdBtnFolder.IsChecked == true)
            {
                System.Windows.Forms.FolderBrowserDialog fdlg = new System.Windows.Forms.FolderBrowserDialog();
                bool bResult = (System.Windows.Forms.DialogResult.OK == fdlg.ShowDialog());
                if (bResult == true)
                {
                    // Only the top folder is searched, not its subfolders.
                    string[] files = Directory.GetFiles(fdlg.SelectedPath, "*.jpg");
                    nCount = files.Length;
                    // An empty folder drops the earlier selection and disables Start.
                    m_filenames = files;
                    btnStart.IsEnabled = false;
                    foreach (string file in files)
                    {
                        m_filenames = files;
                        // Start is enabled only when the folder holds at least one match, and not
                        // while a run is busy (RunWorkerCompleted enables it then).
                        if (nCount > 0 && !backgroundWorker.IsBusy)
                        {
                            btnStart.IsEnabled = true;
                        }
                    }
                }
            }
            else
            {
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.Filter = "JPG Files|*.jpg";
                ofd.Multiselect = true;
                // ShowDialog returns a nullable bool, so Cancel and closing the dialog both give a
                // result other than true and keep the earlier selection.
                bool? bResult = ofd.ShowDialog();
                if (bResult == true)
                {
                    nCount = ofd.FileNames.Length;
                    m_filenames = ofd.FileNames;
                    // Any non-empty selection enables Start unless a run is still busy.
                    btnStart.IsEnabled = !backgroundWorker.IsBusy;
                }
            }
        }

        /// <summary>
        /// Text that is empty, not numeric or too large for an int becomes 0. For example, "12a"
        /// and "99999999999" both give 0, and the validity checks then reject 0.
        /// </summary>
        private static int ToNumber(string text)
        {
            int value;
            return int.TryParse(text, out value) ? value : 0;
        }

        /// <summary>
        /// The box values are parsed once on the UI thread, so the worker never touches the
        /// controls. The worker adds to Count, and the completion handler reads it back through
        /// e.Result.
        /// </summary>
        class WorkerUIData
        {
            private int _width;
            private int _height;
            private int _quality;
            private int _nCount;
            private bool _bKeepRatio;

            public WorkerUIData(string width,string height,string quality,bool bKeepRatio)
            {
                _width = ToNumber(width);
                _height = ToNumber(height);
                _quality = ToNumber(quality);
                _bKeepRatio = bKeepRatio;
                _nCount = 0;
            }
            public int Width
            {
                get
                {
                    return _width;
                }
                set
                {
                    _width = value;
                }
            }
            public int Height
            {
                get
                {
                    return _height;
                }
                set
                {
                    _height = value;
                }
            }
            public int Quality
            {
                get
                {
                    return _quality;
                }
                set
                {
                    _quality = value;
                }
            }
            /// <summary>
            /// Counts only the files that were actually re-encoded; skipped files are not counted.
            /// </summary>
            public int Count
            {
                get
                {
                    return _nCount;
                }
                set
                {
                    _nCount = value;
                }
             }
            public bool KeepRatio
            {
                get
                {
                    return _bKeepRatio;
                }
                set
                {
                    _bKeepRatio = value;
                }
             }
        }
        /// <summary>
        /// Re-encodes one JPEG in place, but only when GetImageRatio returns a non-zero ratio,
        /// i.e. the picture decodes and is wider than the target width. Count goes up only after a
        /// successful save.
        /// </summary>
        private void SaveFile(string file, WorkerUIData data)
        {
            Uri uri = new Uri(file);
            // This first decode only measures the picture. It returns 0 for pictures to skip, and
            // then the method does nothing.
            double dRatio = GetImageRatio(uri, data);
            BitmapImage bi = new BitmapImage();
            bi.UriSource = uri;

            if (dRatio != 0.0)
            {
                if (File.Exists(file))
                {
                    MemoryStream stream = new MemoryStream();

                    // The bytes are copied into memory so that the image no longer depends on the
                    // file, which FileMode.Create below truncates.
                    byte[] fileBytes = File.ReadAllBytes(file);
                    stream.Write(fileBytes, 0, fileBytes.Length);
                    stream.Position = 0;
                    bi.BeginInit();
                    bi.StreamSource = stream;
                    // OnLoad decodes the whole picture at EndInit, before the file is truncated.
                    bi.CacheOption = BitmapCacheOption.OnLoad;

                    bi.DecodePixelWidth = data.Width;
                    if(data.KeepRatio == true)
                    {
                        // With the ratio kept, the height is taken from the width. A 4000x3000
                        // picture has ratio 1.333…, so a width of 1200 gives a height of 900 and
                        // the Height box is ignored.
                        bi.DecodePixelHeight = (int)(bi.DecodePixelWidth / dRatio);
                    }
                    else
                    {
                        bi.DecodePixelHeight = data.Height;
                    }

                    bi.EndInit();
                    // Any exception from here escapes SaveFile and SaveFiles, which ends the whole
                    // run.
                    using (FileStream fileStream = new FileStream(file, FileMode.Create))
                    {
                        JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(bi));
                        encoder.QualityLevel = data.Quality;
                        encoder.Save(fileStream);
                        data.Count++;
                    }     
                }
            }
        }

        private void tbWidth_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Marking the event handled drops the typed text, so a key press that would insert any
            // non-digit character is blocked.
            e.Handled = !AreAllValidNumericChars(e.Text);
            base.OnPreviewTextInput(e);
        }

        /// <summary>
        /// Char.IsNumber accepts any Unicode number character, not only 0-9. Such input passes this
        /// check, but ToNumber later turns it into 0.
        /// </summary>
        private bool AreAllValidNumericChars(string str)
        {
            foreach (char c in str)
            {
                if ((!Char.IsNumber(c)))
                return false;
            }
            return true;
        }

 
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            tbWidth.Text = DefaultWidth;
            tbHeight.Text = DefaultHeight;
            tbQuality.Text = DefaultQuality;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            backgroundWorker.CancelAsync();
            Close();
        }

        private double GetImageRatio(Uri uri,WorkerUIData data)
        {
            BitmapFrame frame=null;
            try
            {
               // OnLoad reads the whole image while the frame is created, so no stream stays open
               // on the file afterwards.
               frame = BitmapFrame.Create(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            catch (Exception)
            {
                return 0;
            }
            if (frame == null)
                return 0;
            int width = frame.PixelWidth;
            int height = frame.PixelHeight;
            if(width <=0 || height <=0)
                return 0;
            // Only the width decides whether to skip. A picture 1000 pixels wide with a target of
            // 1200 is left alone, whatever its height.
            if (width <= data.Width)
                return 0;
            // For example, 3000x2000 gives 1.5, which SaveFile divides into the target width.
            return (double)width / height;
        }

        private void SaveFiles(WorkerUIData data)
        {
            int nTotal = m_filenames.Length;
            // Progress is reported after each file, using the count from before that file. Four
            // files report 0, 25, 50 and 75, and the final call below reports 100 with no file
            // name.
            double nProgressCount = 0.0;
            foreach (string file in m_filenames)
            {
                SaveFile(file, data);
                if (nTotal > 0)
                {
                    double dValue = 100.0 * (nProgressCount / nTotal);
                    backgroundWorker.ReportProgress((int)dValue,file);
                    nProgressCount++;
                }
            }
            // This call passes no user state, so ProgressChanged keeps the last file name in
            // tbResult.
            backgroundWorker.ReportProgress(100);
        }
  

        /// <summary>
        /// Runs on the worker thread. It returns the same data object as the result, so the
        /// completion handler can read Count.
        /// </summary>
        private void BackgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            WorkerUIData data = (WorkerUIData)e.Argument;

            SaveFiles(data);
            e.Result = data;

        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that called RunWorkerAsync, which is the UI
        /// thread here, so setting the controls directly is allowed.
        /// </summary>
        private void BackgroundWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            progressBar1.Visibility = Visibility.Visible;
            progressBar1.Value = e.ProgressPercentage;
            if(e.UserState != null)
                tbResult.Text = (string)e.UserState; //display file name being saved !

        }

        private void BackgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // A file that failed stops the run; reading e.Result would rethrow its exception.
            if (e.Error != null)
            {
                tbResult.Text = e.Error.Message;
            }
            else
            {
                WorkerUIData data = (WorkerUIData)e.Result;
                tbResult.Text = data.Count.ToString() + " file(s) shrinked";
            }
            progressBar1.Visibility = Visibility.Hidden;
            // Start is enabled again even if the run failed, so the same selection can be run
            // again.
            btnStart.IsEnabled = true;

        }

        /// <summary>
        /// Quality must be 1 to 100, and Width must be positive. Height is checked only when the
        /// ratio box is unchecked, because with the ratio kept the height is derived from the
        /// width.
        /// </summary>
        private bool IsDataValid()
        {
            if (cbRatio.IsChecked == true)
            {
                if (ToNumber(tbWidth.Text) > 0 && ToNumber(tbQuality.Text) > 0 && ToNumber(tbQuality.Text) <= 100)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                if (ToNumber(tbWidth.Text) > 0 && ToNumber(tbHeight.Text) > 0 && ToNumber(tbQuality.Text) > 0 && ToNumber(tbQuality.Text) <= 100)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        private void Start()
        {
            btnStart.IsEnabled = false;
            // The values are read from the boxes at this moment; edits made during the run do not
            // affect it.
            WorkerUIData data = new WorkerUIData(tbWidth.Text, tbHeight.Text, tbQuality.Text, (bool)cbRatio.IsChecked);
            backgroundWorker.RunWorkerAsync(data);
            // Progress events are posted to this UI thread, so none can run before this handler
            // returns. This text therefore shows until the first file is done.
            tbResult.Text = "Processing ....Wait......";       
        }
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            if (IsDataValid())
            {
                Start();
            }
            else
            {
                string strMessage = "Provided user data is not valid,do you like to use default value(s) instead";
                MessageBoxResult result = MessageBox.Show(strMessage, "Error", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    // Choosing Yes replaces all three boxes with the defaults, even values that
                    // were valid, before the run starts.
                    tbWidth.Text = DefaultWidth;
                    tbHeight.Text = DefaultHeight;
                    tbQuality.Text = DefaultQuality;
                    Start();
                }
            }
        }
    }
}
