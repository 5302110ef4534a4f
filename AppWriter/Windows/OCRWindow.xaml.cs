/*
 * Drives a three-step OCR wizard: pick an image or PDF (asking for and checking a PDF password),
 * choose a language, output type and save location, then run recognition and put the result in
 * place. The chosen file is first copied into a working folder under the service's data directory,
 * and the OCR flows read only that copy. Results go to a temporary "tmp" file, which
 * MoveOutputFile then moves onto the chosen path. StartOCR picks one of three flows: a polled
 * server job for PDF to PDF, page-by-page requests merged into one text file for PDF to text, and
 * a single request for every other pair. Heavy work runs on pool tasks while the UI thread awaits
 * them, and cancellation is a shared flag that the flows check between steps before calling Reset.
 */
using AppWriter.Core;
using AppWriter.Exceptions;
using AppWriter.Helpers;
using AppWriter.PDFReader;
using AppWriter.Resources;
using AppWriter.Xaml.Elements.Dialogs;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AppWriter.GarveTec_API;

namespace AppWriter.Windows
{
    /// <summary>
    /// Interaction logic for OCRWindow.xaml
    /// </summary>
    public partial class OCRWindow : Window
    {
        /// <summary>
        /// Supplies the user's license and quota data, the API calls, analytics and the data
        /// directory this window works with.
        /// </summary>
        private AppWriterService _service;

        /// <summary>
        /// Set only once a PDF's password was accepted, and null for unprotected PDFs and images.
        /// The OCR calls, page extraction and OpenDocument choose their password overloads by
        /// whether it is empty.
        /// </summary>
        private string _pdfPassword;
        /// <summary>
        /// Language tag of the selected combobox item. Only SelectLanguageCombobox_SelectionChanged
        /// writes it, so a null selection leaves the last value in place.
        /// </summary>
        private string _language;

        private OpenFileDialog _ofd;
        private SaveFileDialog _sfd;

        /// <summary>
        /// Working folders under the data directory, filled in by CreateWorkingFilePath: OCR_Files
        /// holds the copied input, and its two subfolders hold the extracted single pages and the
        /// OCR results.
        /// </summary>
        private string _ocrDirectory = "";
        private string _singlePageFilesDirectory = "";
        private string _OCRedFilesDirectory = "";
        /// <summary>
        /// Path the user picked, used only for the thumbnail and the save dialog's starting folder;
        /// _inputFilePath is the working copy that the OCR flows read.
        /// </summary>
        private string _selectedInputFilePath = "";
        private string _inputFileBaseName = "";
        private string _inputFileExtension = "";
        private string _inputFilePath = "";
        /// <summary>
        /// The three radio handlers set the output extension, export format name and dialog label
        /// together; an empty _outputFileExtension means no type has been chosen yet.
        /// </summary>
        private string _outputFileExtension = "";
        private string _outputFilePath = "";
        private string _exportFormat = "";
        /// <summary>
        /// Temporary result inside the results folder; each flow writes here and MoveOutputFile
        /// moves it onto _outputFilePath.
        /// </summary>
        private string _tmpPath = "";
        private string _saveAs = "";

        /// <summary>
        /// Checked by substring against the picked file's lowercased extension, so any entry
        /// containing it counts; ".tif" is found in both ".tif" and ".tiff".
        /// </summary>
        private List<string> _supportedOCRInputs = new List<string>() { ".bmp", ".dcx", ".pcx", ".png", ".jp2", ".jpc", ".jpg", ".jpeg", ".jiff", ".pdf", ".tif", ".tiff", ".gif", ".djuv", ".djv", ".jb2" };

        /// <summary>
        /// _ocrRunning is set when a flow starts and cleared when it finishes or by Reset.
        /// _ocrCancelled is set by CancelOCR, read by the flows between steps (also from pool
        /// threads), and cleared only in Reset.
        /// </summary>
        private bool _ocrRunning = false;
        private bool _ocrCancelled = false;
        /// <summary>
        /// Server job id from StartOcrPdf, used to poll, download, remove and cancel the PDF-to-PDF
        /// job; CancelOCR acts on it whenever it is not null.
        /// </summary>
        private string _ocrFileId;

        public OCRWindow(AppWriterService service)
        {
            InitializeComponent();
            _service = service;

            // The rebuild is queued through the dispatcher, so it runs on the UI thread whatever
            // thread raises CultureChanged.
            AppWriter.Xaml.Elements.Translation.TranslationManager.Current.CultureChanged += (sender, e) => { Dispatcher.BeginInvoke(new Action(UpdateLanguages)); };

            // Sort and filter the language list once for the current culture.
            UpdateLanguages();
        }

        /// <summary>
        /// Reorders the language items by their translated names and hides those not in the user's
        /// license. The items are sorted in a list copy, then cleared from the combobox and
        /// re-added in that order.
        /// </summary>
        private void UpdateLanguages()
        {
            // Kept so the user's choice survives the clear and re-add below.
            var selectedItem = SelectLanguageCombobox.SelectedItem;

            var items = SelectLanguageCombobox.Items.OfType<ComboBoxItem>().ToList();
            items.Sort((a, b) => 
            {
                // Resource keys use underscores where tags use hyphens, so a tag such as "en-GB"
                // is looked up as "en_GB".
                var languageA = Translations.ResourceManager.GetString(a.Tag.ToString().Replace("-","_"));
                var languageB = Translations.ResourceManager.GetString(b.Tag.ToString().Replace("-", "_"));

                return languageA.CompareTo(languageB);
            });

            // Clearing drops the selection; the SelectionChanged handler returns on a null item,
            // so _language is not wiped here.
            SelectLanguageCombobox.Items.Clear();

            foreach (ComboBoxItem item in items)
            {
                SelectLanguageCombobox.Items.Add(item);

                // Only languages listed in the license settings stay visible; with no license
                // info, every item is collapsed.
                item.Visibility = _service.UserInfo.AWLicenseInfo != null && _service.UserInfo.AWLicenseInfo.Settings.Languages.Contains(item.Tag.ToString()) ? Visibility.Visible : Visibility.Collapsed;

                // Exact, case-sensitive match against the profile name; the restore after the loop
                // then overrides this choice.
                if ((string)item.Tag == ConfigurationManager.Configuration.ProfileName)
                {
                    SelectLanguageCombobox.SelectedItem = item;
                }
            }
            // Restores the selection from before the rebuild, which wins over the profile match;
            // when nothing was selected before, the combobox ends with no selection.
            SelectLanguageCombobox.SelectedItem = selectedItem;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A left-button press on the window starts DragMove, so the user can move the window
            // by dragging it.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Each time the hidden window is shown again it starts over at step one, unless a run
            // is still in progress, so that run's progress view stays on screen.
            if ((bool)e.NewValue == true && _ocrRunning == false)
            {
                Reset();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The window is reused: the close is cancelled and turned into a hide, after any
            // running OCR has been told to stop.
            e.Cancel = true;
            CancelOCR();
            Hide();
        }

        private void Minimize(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Opens the picker and checks the extension against the supported list. For a protected
        /// PDF it asks for the password until one is correct, then records the file through
        /// SetSelectedFile and enables Next. Any exception is logged, and the user sees no message.
        /// </summary>
        private void ChooseInputFile(object sender, RoutedEventArgs e)
        {
            try
            {
                _ofd = new OpenFileDialog();
                // Each pattern is listed in both lower and upper case.
                _ofd.Filter = $"{Translations.PDF_or_image}" + " | *.pdf; *.PDF; *.jpg; *.JPG; *.jpeg; *.JPEG; *.bmp; *.BMP; *.gif; *.GIF; *.png; *.PNG; *.tif; *.TIF; *.tiff; *.TIFF; *.dcx; *.DCX; *.pcx; *.PCX; *.jp2; *.JP2; *.jpc; *.JPC; *.djuv; *.DJUV; *.djv; *.DJV; *.jb2; *.JB2";
                _ofd.Title = Translations.Select_file;

                if (_ofd.ShowDialog() == true)
                {
                    var fileName = _ofd.FileName;
                    // Taken into _inputFileExtension and _pdfPassword only once the file is
                    // accepted, so a refused file leaves the previous selection whole.
                    var inputFileExtension = Path.GetExtension(fileName).ToLower();

                   // The extension was lowercased, so a ".PDF" file matches ".pdf".
                   if (_supportedOCRInputs.Where(x => x.Contains(inputFileExtension)).ToList().Any())
                    {
                        if (!String.IsNullOrEmpty(fileName))
                        {
                            // Only PDFs are checked for a password; images go straight to the else
                            // branch.
                            if(inputFileExtension.Contains("pdf") && PDFHelper.IsPasswordProtected(fileName))
                            {
                                bool? correctPassword = null;
                                string password = null;

                                // correctPassword starts as null, so the first dialog shows no
                                // error. After a wrong password it is false, and the next dialog
                                // shows HasError. Dismissing the dialog leaves the previous
                                // selection as it was.
                                while(correctPassword != true)
                                {
                                    var dialog = new PasswordDialog(fileName)
                                    {
                                        Owner = this,
                                        HasError = !(correctPassword ?? true)
                                    };

                                    if (dialog.ShowDialog() != true)
                                    {
                                        return;
                                    }

                                    password = dialog.Password;
                                    correctPassword = PDFHelper.IsPasswordCorrect(fileName, password);
                                }
                                _pdfPassword = password;
                                // _inputFileExtension must be set before SetSelectedFile, because
                                // CreateWorkingFilePath builds the working copy's name from it.
                                _inputFileExtension = inputFileExtension;
                                SetSelectedFile(fileName);
                                NextButton.IsEnabled = true;
                            }
                            else
                            {
                                // Clears a password left over from an earlier protected PDF, so
                                // later calls use the overloads without a password.
                                _pdfPassword = null;
                                _inputFileExtension = inputFileExtension;
                                SetSelectedFile(fileName);
                                NextButton.IsEnabled = true;
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show(this, $"{Translations.File_type_not_supported}", $"{Translations.Error}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
                Logger.Log("Error opening file: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the file into the working folder, shows a thumbnail and reveals the language
        /// picker. It then preselects the profile's language, or the first item if none matches;
        /// that selection raises SelectionChanged, which sets _language.
        /// </summary>
        private void SetSelectedFile(string fileName)
        {
            _selectedInputFilePath = fileName;
            CreateWorkingFilePath(fileName);

            if(!_inputFileExtension.Contains("pdf"))
            {
                InputFileThumbNailVectorImage.Visibility = Visibility.Hidden;
                try
                {
                    // BitmapImage decodes the original path, not the working copy; a format that
                    // WPF cannot decode throws NotSupportedException.
                    ImageSource bitmapImageSource = new BitmapImage(new Uri(fileName, UriKind.Absolute));
                    InputFileThumbNailImage.Source = bitmapImageSource;
                    InputFileThumbNailImage.Visibility = Visibility.Visible;
                }
                catch (NotSupportedException)
                {
                    // Some listed inputs (PCX, DjVu) are read by the OCR service but cannot be
                    // decoded here; they get the vector icon.
                    InputFileThumbNailVectorImage.Visibility = Visibility.Visible;
                }
            }
            else
            {
                InputFileThumbNailImage.Visibility = Visibility.Hidden;
                InputFileThumbNailVectorImage.Visibility = Visibility.Visible;
            }

            // Shows the base name with the lowercased extension, so "Scan.JPG" is shown as
            // "Scan.jpg".
            InputFileLabel.Text = _inputFileBaseName + _inputFileExtension;
            ChooseButton.Visibility = Visibility.Collapsed;
            SeparatorBorder.Visibility = Visibility.Visible;
            InputFileStackPanel.Visibility = Visibility.Visible;

            ChooseLanguageLabel.Visibility = Visibility.Visible;
            SelectLanguageCombobox.Visibility = Visibility.Visible;
            // This comparison ignores case, unlike the exact match in UpdateLanguages.
            var currentLang = ConfigurationManager.Configuration.ProfileName.ToLower();

            foreach (ComboBoxItem item in SelectLanguageCombobox.Items)
            {
                if(item.Tag.ToString().ToLower() == currentLang)
                {
                    SelectLanguageCombobox.SelectedItem = item;
                    break;
                }
            }

            // Falls back to the first item, visible or not, when no tag matches the profile name.
            if(SelectLanguageCombobox.SelectedItem == null)
            {
                SelectLanguageCombobox.SelectedItem = SelectLanguageCombobox.Items[0];
            }
        }

        /// <summary>
        /// Makes sure the three working folders exist and deletes files left in them by an earlier
        /// run. It then copies the chosen file in as the base name plus the lowercased extension,
        /// overwriting any copy with the same name.
        /// </summary>
        private void CreateWorkingFilePath(string fileName)
        {
            _ocrDirectory = Path.Combine(_service.DATA_DIRECTORY, "OCR_Files");
            if (!Directory.Exists(_ocrDirectory))
            {
                Directory.CreateDirectory(_ocrDirectory);
            }

            _singlePageFilesDirectory = Path.Combine(_ocrDirectory, "singlePageFilesDirectory");
            if (!Directory.Exists(_singlePageFilesDirectory))
            {
                Directory.CreateDirectory(_singlePageFilesDirectory);
            }

            _OCRedFilesDirectory = Path.Combine(_ocrDirectory, "OCRedFilesDirectory");
            if (!Directory.Exists(_OCRedFilesDirectory))
            {
                Directory.CreateDirectory(_OCRedFilesDirectory);
            }

            //We don't need the old files anymore
            ClearDirectory(_ocrDirectory);
            // ClearDirectory deletes only top-level files, so clearing OCR_Files left its two
            // subfolders and their contents in place; each subfolder needs its own call.
            ClearDirectory(_singlePageFilesDirectory);
            ClearDirectory(_OCRedFilesDirectory);

            _inputFileBaseName = Path.GetFileNameWithoutExtension(fileName);
            _inputFilePath = Path.Combine(_ocrDirectory, _inputFileBaseName + _inputFileExtension);

            // The copy is made on every pick, and the OCR flows read only this copy.
            File.Copy(fileName, _inputFilePath, true);
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Moves from step one to step two: shows the output choices and lights the second step
            // indicator.
            SelectFileGrid.Visibility = Visibility.Collapsed;
            SaveAsGrid.Visibility = Visibility.Visible;

            TransitionButton1.IsChecked = true;
            TransitionButton2.IsEnabled = true;
            TransitionLabel2.Opacity = 1;
        }

        private void PDFRadioButton_Click(object sender, RoutedEventArgs e)
        {
            // If a save path was already chosen, the extension rewrite below changes it too, so
            // switching to PDF turns "scan.docx" into "scan.pdf".
            _saveAs = "PDF " + Translations.Document.ToLower();
            _outputFileExtension = ".pdf";
            _exportFormat = "pdf";
            ChooseSaveLocationButton.IsEnabled = true;

            // Does nothing until ChooseOutputLocation has set a path.
            ChangeOutputFileExtension(_outputFileExtension);

            OutputFileThumbNailPDF.Visibility = Visibility.Visible;
            OutputFileThumbNailWORD.Visibility = Visibility.Collapsed;
            OutputFileThumbNailTXT.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Same pattern as the PDF handler, with ".docx" and the "word" export format.
        /// </summary>
        private void WordRadioButton_Click(object sender, RoutedEventArgs e)
        {
            _saveAs = "Word " + Translations.Document.ToLower();
            _outputFileExtension = ".docx";
            _exportFormat = "word";
            ChooseSaveLocationButton.IsEnabled = true;

            ChangeOutputFileExtension(_outputFileExtension);

            OutputFileThumbNailPDF.Visibility = Visibility.Collapsed;
            OutputFileThumbNailWORD.Visibility = Visibility.Visible;
            OutputFileThumbNailTXT.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Same pattern again, with ".txt" and the "text" export format; StartOCR sends a PDF input
        /// with this output type page by page.
        /// </summary>
        private void TextRadioButton_Click(object sender, RoutedEventArgs e)
        {
            _saveAs = "TXT " + Translations.Document.ToLower();
            _outputFileExtension = ".txt";
            _exportFormat = "text";
            ChooseSaveLocationButton.IsEnabled = true;

            ChangeOutputFileExtension(_outputFileExtension);

            OutputFileThumbNailPDF.Visibility = Visibility.Collapsed;
            OutputFileThumbNailWORD.Visibility = Visibility.Collapsed;
            OutputFileThumbNailTXT.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Asks where to save, starting in the input file's folder. The dialog reopens until the
        /// chosen path is either new or not locked; cancelling it returns and keeps any earlier
        /// choice.
        /// </summary>
        private void ChooseOutputLocation(object sender, RoutedEventArgs e)
        {

            try
            {
                var directory = Path.GetDirectoryName(_selectedInputFilePath);
                _sfd = new SaveFileDialog();
                _sfd.Title = Translations.Save_As + " " + _saveAs;
                _sfd.Filter = _saveAs + " (*" + _outputFileExtension + ")|*" + _outputFileExtension;
                // Trailing backslashes and spaces are trimmed and one backslash is added back, so
                // "C:\Docs\" and "C:\Docs" both become "C:\Docs\".
                _sfd.InitialDirectory = directory.TrimEnd('\\', ' ') + '\\';
                // Suggests the name plus " OCR" only for PDF to PDF, so the default name differs
                // from the input's; for "scan.pdf" it suggests "scan OCR".
                _sfd.FileName = _inputFileBaseName + ((_inputFileExtension.Contains("pdf") && _outputFileExtension.Contains("pdf")) ? " OCR" : "");

                _sfd.AddExtension = true;

                while (true)
                {
                    if (_sfd.ShowDialog() == false)
                    {
                        return;
                    }

                    // The loop ends on a new file, or on an existing one that FileHelper does not
                    // report as locked.
                    if (!File.Exists(_sfd.FileName) || !FileHelper.IsFileLocked(_sfd.FileName))
                    {
                        break;
                    }
                    else
                    {
                        MessageBox.Show(this, $"{Translations.Cannot_save_no_permission_or_file_in_use}", $"{Translations.Error}");
                    }
                }

                _outputFilePath = _sfd.FileName;
                ChooseSaveLocationButton.Visibility = Visibility.Collapsed;
                OutputLocationBorder.Visibility = Visibility.Visible;
                // Puts the selected type's extension onto the path, even if the user typed a
                // different one.
                ChangeOutputFileExtension(_outputFileExtension);
                StartOCRButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Back to step one; the chosen file and language stay as they were.
            SaveAsGrid.Visibility = Visibility.Collapsed;
            SelectFileGrid.Visibility = Visibility.Visible;

            TransitionButton1.IsChecked = false;
            TransitionButton2.IsEnabled = false;
            TransitionLabel2.IsEnabled = false;
            TransitionLabel2.Opacity = 0.5;
        }

        /// <summary>
        /// Shows the progress view and sends an analytics event with the language and the working
        /// copy's size. It then picks a flow: PDF to PDF runs as a server job, PDF to text goes
        /// page by page, and any other pair, such as PDF to Word or image to text, is a single
        /// request. Each flow is an async void method, so this handler returns once that flow
        /// reaches its first await.
        /// </summary>
        private void StartOCR(object sender, RoutedEventArgs e)
        {
            PerformingCanvas.Visibility = Visibility.Visible;
            PerformingBorder.Visibility = Visibility.Visible;

            TransitionButton2.IsChecked = true;
            TransitionButton3.IsEnabled = true;
            TransitionLabel3.Opacity = 1;

            // Without an output type, nothing is sent and no flow starts.
            if (String.IsNullOrEmpty(_outputFileExtension))
            {
                MessageBox.Show(this, $"{Translations.You_must_provide_an_output_type}", $"{Translations.Error}");
            }
            else
            {
                Dictionary<string, string> parameters = new Dictionary<string, string> { { "language", _language}, { "ocr_setting", "File"} };

                // The size is added only if the working copy exists.
                if (File.Exists(_inputFilePath))
                {
                    FileInfo info = new FileInfo(_inputFilePath);
                    parameters.Add("file_size", info.Length.ToString());
                }

                _service.GoogleAnalyticsHelper.PostEvent("OCRStarted", "Feature", "OCR", parameters);

                if (_inputFileExtension.Contains("pdf") && _outputFileExtension.Contains("pdf"))
                {
                    OcrPdfToPdf();
                }
                else if(_inputFileExtension.Contains("pdf") && _outputFileExtension.Contains("txt"))
                {
                    OcrPdfToTxt();
                }
                else
                {
                    OcrOther();
                }
            }
        }

        /// <summary>
        /// Sends the whole working copy as one request on a pool task, then moves the result into
        /// place and shows the finish step. The bar is indeterminate because this path reports no
        /// progress. A refusal, failure or cancel goes back to step one; SendRequestForOneFile has
        /// already shown any error.
        /// </summary>
        private async void OcrOther()
        {
            _ocrRunning = true;
            Progressbar.IsIndeterminate = true;
            OcrStatusLabel.Content = Translations.Performing_OCR;
            OcrProgressLabel.Visibility = Visibility.Visible;
            Progressbar.Visibility = Visibility.Visible;
            CancelOCRButton.Visibility = Visibility.Visible;

            bool success = false;

            await Task.Factory.StartNew(() =>
            {
                // Output goes to the shared tmp path, which MoveOutputFile reads later.
                _tmpPath = Path.Combine(_OCRedFilesDirectory, "tmp");
                success = SendRequestForOneFile(_inputFilePath, _tmpPath);
            });

            // Checked after the await, so a cancel made during the request still discards its
            // result.
            if (_ocrCancelled || !success)
            {
                Reset();
                return;
            }

            MoveOutputFile();

            PerformingCanvas.Visibility = Visibility.Collapsed;
            PerformingBorder.Visibility = Visibility.Collapsed;
            Progressbar.IsIndeterminate = false;
            SaveAsGrid.Visibility = Visibility.Collapsed;
            FinishGrid.Visibility = Visibility.Visible;

            TransitionButton3.IsChecked = true;
            _ocrRunning = false;
        }

        /// <summary>
        /// Runs a server-side PDF job on a pool task: upload, poll the status every five seconds,
        /// download to tmp, then remove the job. Progress runs from 10 when the upload is done to
        /// 90 when the download starts. UI updates are queued to the dispatcher without waiting for
        /// them.
        /// </summary>
        private async void OcrPdfToPdf()
        {
            _ocrRunning = true;

            // Server progress "OCR_n" is mapped linearly into the range between these two values.
            double uploadedProgress = 10;
            double downloadingProgress = 90;
            bool success = false;

            await Task.Factory.StartNew(() =>
            {
                try
                {
                    // BeginInvoke queues the update at Background priority and does not block the
                    // pool thread.
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action<object>((a) =>
                    {
                        Progressbar.Value = 0;
                        OcrProgressLabel.Content = Translations.OCR_uploading_document;
                    }), null);

                    if(String.IsNullOrEmpty(_pdfPassword))
                    {
                        _ocrFileId = _service.ApiRequests.StartOcrPdf(_inputFilePath, _language, new List<int>() { });
                    }
                    else
                    {
                        _ocrFileId = _service.ApiRequests.StartOcrPdf(_inputFilePath, _pdfPassword, _language, new List<int>() { });
                    }

                    // After the upload, a cancel is checked before any polling starts.
                    if (_ocrCancelled)
                    {
                        // A cancel during the upload found no job id to cancel.
                        _service.ApiRequests.CancelOcrPdf(_ocrFileId);
                        return;
                    }

                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action<object>((a) =>
                    {
                        Progressbar.Value = uploadedProgress;
                        OcrProgressLabel.Content = string.Format(Translations.OCR_recognizing_document, uploadedProgress);
                    }), null);

                    while (true)
                    {
                        // Status values: QUEUED or STARTED wait; OCR_ followed by digits reports a
                        // percentage; ABORTED ends without a result; DONE leaves the loop;
                        // anything else becomes an exception whose message is the status.
                        var status = _service.ApiRequests.GetOcrPdfStatus(_ocrFileId);

                        if (status == "QUEUED" || status == "STARTED")
                        {
                            Thread.Sleep(5000);
                        }
                        else if (Regex.IsMatch(status, @"^OCR_\d+"))
                        {
                            // For "OCR_50": 10 + 50 / 100 × (90 − 10) = 50; "OCR_25" gives 10 + 20
                            // = 30.
                            double val = Math.Round(uploadedProgress + double.Parse(status.Replace("OCR_", "")) / 100 * (downloadingProgress - uploadedProgress));
                            // val is a new local on each pass, so each queued update shows its own
                            // value.
                            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action<object>((a) =>
                            {
                                Progressbar.Value = val;
                                OcrProgressLabel.Content = string.Format(Translations.OCR_recognizing_document, val);
                            }), null);
                            Thread.Sleep(5000);
                        }
                        else if(status == "ABORTED")
                        {
                            // Returns with success still false, so the caller resets.
                            return;
                        }
                        else if (status == "DONE")
                        {
                            break;
                        }
                        else
                        {
                            // The status text becomes the message shown as an unexpected error in
                            // the catch below.
                            throw new Exception(status);
                        }

                        // Checked after each sleep, so a cancel is noticed within about one poll
                        // interval.
                        if (_ocrCancelled)
                        {
                            return;
                        }
                    }

                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action<object>((a) =>
                    {
                        Progressbar.Value = downloadingProgress;
                        OcrProgressLabel.Content = Translations.OCR_downloading_document;
                    }), null);

                    _tmpPath = Path.Combine(_OCRedFilesDirectory, "tmp");
                    // Downloads the result to tmp, then deletes the job on the server.
                    _service.ApiRequests.GetOcrPdf(_ocrFileId, _tmpPath);
                    _service.ApiRequests.RemoveOcrPdf(_ocrFileId);

                    // A cancel during the download keeps success false, so the downloaded tmp file
                    // is not moved.
                    if (_ocrCancelled)
                    {
                        return;
                    }
                    success = true;
                }
                catch(Exception ex)
                {
                    // The message box is shown through Invoke, which blocks this pool thread until
                    // the user closes it.
                    Logger.LogExeption(ex, ex.Message);
                 
                    Dispatcher.Invoke(() =>
                    {
                        // An invalid session gets no message here.
                        if (!(ex is InvalidSessionIdException))
                        {
                            // Offline and network errors share one message; every other error
                            // shows its own text.
                            if (ex is NoInternetConnectionException || ex is WebException)
                            {
                                MessageBox.Show(this, $"{Translations.Function_not_available_offline}", $"{Translations.Error}");
                            }
                            else
                            {
                                MessageBox.Show(this, $"{Translations.Unexpected_error} ({ex.Message})", $"{Translations.Error}");
                            }
                        }
                    });
                }
            });

            // A cancel and a failure both go back to step one.
            if (_ocrCancelled || !success)
            {
                Reset();
                return;
            }

            PerformingCanvas.Visibility = Visibility.Collapsed;
            PerformingBorder.Visibility = Visibility.Collapsed;
            SaveAsGrid.Visibility = Visibility.Collapsed;
            FinishGrid.Visibility = Visibility.Visible;

            TransitionButton3.IsChecked = true;

            // Moves tmp onto the chosen path after the finish step is already shown.
            MoveOutputFile();

            _ocrRunning = false;
        }

        /// <summary>
        /// Splits the working PDF into single-page files and sends each page as its own request, in
        /// order. It then merges the results into tmp and moves that file. Progress is 5 after the
        /// split, 5 plus a share of 90 after each page, and 5 more after the move.
        /// </summary>
        private async void OcrPdfToTxt()
        {
            _ocrRunning = true;

            bool success = false;
            int percent = 0;

            // The split status is shown on the UI thread before the split task starts.
            OcrStatusLabel.Content = Translations.Splitting_PDF;
            // Filled by the split task and read only after it has been awaited.
            List<string> inputFiles = null;
            await Task.Factory.StartNew(() =>
            {
                try
                {
                    if(String.IsNullOrEmpty(_pdfPassword))
                    {
                        inputFiles = PDFHelper.ExtractPages(_inputFilePath, _singlePageFilesDirectory);
                    }
                    else
                    {
                        inputFiles = PDFHelper.ExtractPages(_inputFilePath, _pdfPassword, _singlePageFilesDirectory);
                    }
                    success = true;
                }
                catch(Exception ex)
                {
                    Logger.LogExeption(ex, ex.Message);

                    Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show(this, $"{Translations.Unexpected_error} ({ex.Message})", $"{Translations.Error}");
                    });
                }
            });

            if(!success ||_ocrCancelled)
            {
                Reset();
                return;
            }

            Progressbar.Value = 5;
            OcrProgressLabel.Content = "5%";

            // Each result name mirrors its page file's name with the output extension, and this
            // list's order is the merge order.
            List<string> ocrFiles = new List<string>();
            foreach (var file in inputFiles)
            {
                var fileName = Path.GetFileNameWithoutExtension(file);
                ocrFiles.Add(Path.Combine(_OCRedFilesDirectory, fileName + _outputFileExtension));
            }

            for (int i = 0; i < inputFiles.Count; i++)
            {
                OcrStatusLabel.Content = string.Format(Translations.Performing_OCR_on_page, i + 1, inputFiles.Count);
                // Each task is awaited before i advances, so the captured i still holds this
                // page's index when the task reads it.
                await Task.Factory.StartNew(() =>
                {
                    success = SendRequestForOneFile(inputFiles[i], ocrFiles[i]);
                });

                // One failed page stops the whole run, and Reset clears the results of earlier
                // pages.
                if (_ocrCancelled || !success)
                {
                    Reset();
                    return;
                }

                // With 3 pages: after page 1, round(1/3 × 90) + 5 = 35; after page 3, 90 + 5 = 95,
                // and the last step below adds 5 to reach 100.
                percent = (int)Math.Round(((float)(i + 1) / inputFiles.Count) * 90) + 5;
                Progressbar.Value = percent;
                OcrProgressLabel.Content = percent.ToString() + "%";
            }

            OcrStatusLabel.Content = Translations.Merging_files_into_one;
            _tmpPath = Path.Combine(_OCRedFilesDirectory, "tmp");
            // MergeTxt shows its own errors and returns false.
            if (!MergeTxt(ocrFiles, _tmpPath))
            {
                Reset();
                return;
            }

            MoveOutputFile();

            Progressbar.Value = percent + 5;
            OcrProgressLabel.Content = (percent + 5).ToString() + "%";

            PerformingCanvas.Visibility = Visibility.Collapsed;
            PerformingBorder.Visibility = Visibility.Collapsed;
            SaveAsGrid.Visibility = Visibility.Collapsed;
            FinishGrid.Visibility = Visibility.Visible;

            TransitionButton3.IsChecked = true;
            _ocrRunning = false;
        }

        /// <summary>
        /// Replaces any file at the chosen path with tmp; the old file is deleted first because
        /// File.Move throws when the target exists.
        /// </summary>
        private void MoveOutputFile()
        {
            if (File.Exists(_outputFilePath))
            {
                File.Delete(_outputFilePath);
            }

            File.Move(_tmpPath, _outputFilePath);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Same path as closing the window, but the window stays open.
            CancelOCR();
        }

        /// <summary>
        /// Public, so other code can stop a run. It sets the shared flag and asks the server to
        /// cancel a known PDF job on a background task, whose errors are only logged. If a run is
        /// going, it switches the view to a cancelling state, and the running flow calls Reset
        /// after its current step; otherwise it resets at once.
        /// </summary>
        public void CancelOCR()
        {
            // The ?. skips the event when there is no analytics helper.
            _service.GoogleAnalyticsHelper?.PostEvent("OCRCancelled", "Feature", "OCR");
            _ocrCancelled = true;

            if (_ocrFileId != null)
            {
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        _service.ApiRequests.CancelOcrPdf(_ocrFileId);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogExeption(ex, ex.Message);
                    }
                });
            }

            if (_ocrRunning)
            {
                OcrStatusLabel.Content = Translations.Cancelling;
                OcrProgressLabel.Visibility = Visibility.Collapsed;
                Progressbar.Visibility = Visibility.Collapsed;
                CancellingProgress.Visibility = Visibility.Visible;
                CancelOCRButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                Reset();
            }
        }

        /// <summary>
        /// Called on pool threads. It refreshes the quota, sends one file when requests remain, and
        /// returns true on success. Refusals and errors are shown through Dispatcher.Invoke, and
        /// the method then returns false.
        /// </summary>
        private bool SendRequestForOneFile(string filePath, string outputPath)
        {
            try
            {
                // Refreshes OCRRequests before the check, so the limit is checked against the
                // latest counts.
                _service.GetOCRRequests();

                // With Total 100 and Used 100 the request is refused, and Total 0 is refused as
                // well.
                if (_service.UserInfo.OCRRequests.Total > 0 && _service.UserInfo.OCRRequests.Used < _service.UserInfo.OCRRequests.Total)
                {
                    /**
                     * use those pages to convert file
                     * */
                    if (String.IsNullOrEmpty(_pdfPassword))
                    {
                        // Writes the result to outputPath in the chosen export format.
                        _service.OCRForSingleFile(_language, filePath, outputPath, _exportFormat, OCRProvider.ABBYY);
                    }
                    else
                    {
                        // The password overload is used whenever a PDF password was accepted,
                        // including for the page files split from that PDF.
                        _service.OCRForSingleFile(_language, filePath, _pdfPassword, outputPath, _exportFormat, OCRProvider.ABBYY);
                    }
                }
                else
                {
                    Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show(this, $"{Translations.No_OCR_pages_available}", $"{Translations.Error}");
                    });
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);

                Dispatcher.Invoke(() =>
                {
                    if (!(ex is InvalidSessionIdException))
                    {
                        if (ex is NoInternetConnectionException || ex is WebException)
                        {
                            MessageBox.Show(this, $"{Translations.Function_not_available_offline}", $"{Translations.Error}");
                        }
                        else
                        {
                            var error = ex.Message;
                            // This one server error is shown as an invalid input file and is also
                            // logged.
                            if (error == "OCR_FILE_TYPE_INVALID")
                            {
                                MessageBox.Show(this, $"{Translations.The_input_file_is_invalid}", $"{Translations.Error}");
                                Logger.Log(error.ToString());
                            }
                            else
                            {
                                MessageBox.Show(this, $"{Translations.Unexpected_error} ({error})", $"{Translations.Error}");
                            }
                        }
                    }
                });
                return false;
            }
            return true;
        }

        /// <summary>
        /// Joins the per-page text files into one, byte for byte, in list order. Each page except
        /// the last gets a newline appended to its own file. Before every page but the first, five
        /// newlines are written to the target. It only acts when the output type is text. False
        /// when it failed; the error has then been shown.
        /// </summary>
        private bool MergeTxt(List<string> files, string outputFilePath)
        {
            // Declared outside the try, so finally can close whichever stream is open when an
            // error occurs.
            FileStream sourceStream = null;
            // Will contain the stream for output file
            FileStream targetStream = null;
            try
            {
                // Any other output type shows a retry message and returns false.
                if (_outputFileExtension.ToLower().Contains("txt"))
                {
                    // OpenOrCreate does not truncate an existing file; the results folder that
                    // holds tmp is emptied by Reset and by each new pick.
                    targetStream = new FileStream(outputFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite);

                    // Counts pages from 1; the separator is written only from the second page on.
                    int offset = 1;
                    // Writting the source file buffer into target file. 

                    foreach (var sourcefilestring in files)
                    {
                        // Compares the path text with the last path. For three pages the target
                        // holds page 1, five newlines, page 2, five newlines, then page 3.
                        if (sourcefilestring != files.Last())
                        {
                            File.AppendAllText(sourcefilestring, Environment.NewLine);
                        }

                        sourceStream = File.OpenRead(sourcefilestring);

                        // Copies the page in 2048-byte chunks until Read returns 0.
                        var buffer = new byte[2048];

                        int currentBytesRead;

                        if (offset > 1)
                        {
                            string appendedString = Environment.NewLine + Environment.NewLine + Environment.NewLine + Environment.NewLine + Environment.NewLine;
                            // The newline characters are written as ASCII bytes.
                            targetStream.Write(Encoding.ASCII.GetBytes(appendedString), 0, Encoding.ASCII.GetByteCount(appendedString));
                        }

                        while ((currentBytesRead = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            targetStream.Write(buffer, 0, currentBytesRead);
                        }
                        // Closing the source file
                        sourceStream.Close();
                        offset++;
                    }
                    targetStream.Close();
                    return true;
                }
                else
                {
                    MessageBox.Show(this, $"{Translations.There_was_an_error_please_try_again}", $"{Translations.Error}");
                }
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
                Logger.Log(ex.ToString());
                MessageBox.Show(this, $"{Translations.Unexpected_error} ({ex.Message})", $"{Translations.Error}");
            }
            finally
            {
                // Closing a FileStream that is already closed has no effect, so these calls only
                // matter after an exception.
                sourceStream?.Close();
                targetStream?.Close();
            }
            return false;
        }


        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Stops a running job or resets the idle wizard, then hides the window;
            // IsVisibleChanged decides what happens when it is shown again.
            if (_ocrRunning)
            {
                CancelOCR();
            }
            else
            {
                Reset();
            }

            Hide();
        }
        /// <summary>
        /// Opens the result: PDFs in the app's PDF reader, with the input's password when one was
        /// given, and other types through Process.Start. A missing result shows an error, and the
        /// window hides either way.
        /// </summary>
        private void OpenDocument(object sender, RoutedEventArgs e)
        {
            if (File.Exists(_outputFilePath))
            {
                if (_outputFileExtension.Contains("pdf"))
                {
                    if(String.IsNullOrEmpty(_pdfPassword))
                    {
                        PDFReaderInstanceManager.OpenDocument(_outputFilePath, "");
                    }
                    else
                    {
                        PDFReaderInstanceManager.OpenDocument(_outputFilePath, _pdfPassword);
                    }
                }
                else
                {
                    System.Diagnostics.Process.Start(_outputFilePath);
                }
            }
            else
            {
                MessageBox.Show(this, $"{Translations.The_document_has_been_deleted_or_moved}", $"{Translations.Error}");
            }

            Hide();
        }

        private void StartOver(object sender, RoutedEventArgs e)
        {
            // Goes back to step one and empties the working subfolders.
            Reset();
        }

        private void SelectLanguageCombobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Marked handled, so the event stops here and does not bubble further.
            e.Handled = true;

            var selected = SelectLanguageCombobox.SelectedItem as ComboBoxItem;

            if (selected == null)
            {
                return;
            }

            // A null selection or an empty tag keeps the previous _language.
            if (!String.IsNullOrEmpty(selected.Tag.ToString()))
                _language = selected.Tag.ToString();
        }
        /// <summary>
        /// Deletes the top-level files of a folder, not its subfolders, and skips a folder that
        /// does not exist. The first delete that fails ends the loop, and the error is only logged.
        /// </summary>
        private void ClearDirectory(string directoryPath)
        {
            try
            {
                if (Directory.Exists(directoryPath))
                {
                    var files = Directory.GetFiles(directoryPath);

                    foreach (var file in files)
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogExeption(e, e.Message);
                Console.WriteLine("Clear directory error" + e.Message);
            }
        }
        /// <summary>
        /// Swaps the extension of a chosen save path and refreshes both labels; it does nothing
        /// before a path is chosen. "C:\Docs\scan OCR.pdf" with ".txt" becomes "C:\Docs\scan
        /// OCR.txt".
        /// </summary>
        private void ChangeOutputFileExtension(string extension)
        {
            if (!String.IsNullOrEmpty(_outputFilePath))
            {
                if (_outputFilePath.LastIndexOf(".") > 0)
                {
                    _outputFilePath = _outputFilePath.Substring(0, _outputFilePath.LastIndexOf("."));
                }
                _outputFilePath = _outputFilePath + extension;
                OutputLocationLabel.Text = _outputFilePath;
                OutputFileLabel.Text = Path.GetFileName(_outputFilePath);
            }
        }

        /// <summary>
        /// Returns the wizard to step one. It hides the later steps, resets the step indicators,
        /// radio buttons and labels, clears the password, the output type and both flags, and
        /// empties the page and results folders. It leaves _outputFilePath, _language and
        /// _ocrFileId unchanged, and the input copy in OCR_Files stays until the next pick.
        /// </summary>
        private void Reset()
        {
            SelectFileGrid.Visibility = Visibility.Visible;
            SaveAsGrid.Visibility = Visibility.Collapsed;
            FinishGrid.Visibility = Visibility.Collapsed;
            PerformingCanvas.Visibility = Visibility.Collapsed;
            PerformingBorder.Visibility = Visibility.Collapsed;

            TransitionButton1.IsEnabled = true;
            TransitionButton1.IsChecked = false;
            TransitionButton2.IsEnabled = false;
            TransitionButton2.IsChecked = false;
            TransitionButton3.IsEnabled = false;
            TransitionButton3.IsChecked = false;
            TransitionLabel1.Opacity = 1;
            TransitionLabel2.Opacity = 0.5;
            TransitionLabel3.Opacity = 0.5;

            ChooseButton.Visibility = Visibility.Visible;
            InputFileStackPanel.Visibility = Visibility.Collapsed;
            InputFileLabel.Text = "Placeholder";
            SeparatorBorder.Visibility = Visibility.Collapsed;
            ChooseLanguageLabel.Visibility = Visibility.Collapsed;
            SelectLanguageCombobox.Visibility = Visibility.Hidden;
            NextButton.IsEnabled = false;

            WordRadioButton.IsChecked = false;
            PDFRadioButton.IsChecked = false;
            TextRadioButton.IsChecked = false;
            ChooseSaveLocationButton.Visibility = Visibility.Visible;
            ChooseSaveLocationButton.IsEnabled = false;

            OutputLocationBorder.Visibility = Visibility.Collapsed;
            OutputLocationLabel.Text = "Placeholder";

            StartOCRButton.IsEnabled = false;

            InputFileThumbNailImage.Visibility = Visibility.Hidden;
            InputFileThumbNailVectorImage.Visibility = Visibility.Hidden;

            OutputFileThumbNailPDF.Visibility = Visibility.Collapsed;
            OutputFileThumbNailWORD.Visibility = Visibility.Collapsed;
            OutputFileThumbNailTXT.Visibility = Visibility.Collapsed;

            _pdfPassword = null;
            _outputFileExtension = "";
            _exportFormat = "";
            OcrProgressLabel.Content = "";
            Progressbar.IsIndeterminate = false;
            Progressbar.Value = 0;

            OutputFileLabel.Text = "Placeholder";

            // A flow that saw the cancel flag calls Reset, which clears the flag, so the next run
            // starts without it.
            _ocrRunning = false;
            _ocrCancelled = false;
            OcrStatusLabel.Content = Translations.Performing_OCR;
            OcrProgressLabel.Visibility = Visibility.Visible;
            Progressbar.Visibility = Visibility.Visible;
            CancellingProgress.Visibility = Visibility.Collapsed;
            CancelOCRButton.Visibility = Visibility.Visible;

            // Only the subfolders are emptied; the results folder holds tmp and the page results,
            // so any output that was not moved is discarded.
            ClearDirectory(_singlePageFilesDirectory);
            ClearDirectory(_OCRedFilesDirectory);
        }
    }
}
