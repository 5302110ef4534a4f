/*
 * Turns the text selected in another window into an audio file. The start button reads the
 * selection, then a background task calls SynthesizeJob, writes whichever of the three result
 * types it gets into a temp file, converts WAVE to MP3 when it can, and on the UI thread picks a
 * destination, copies the file there and opens Explorer on it. _status decides what UpdateWindow
 * shows, and Done hides the window. While the left button is pressed over the start button, the
 * service mouse handlers add WS_EX_NOACTIVATE to the window, so a click on it does not activate
 * it, and remove the style again on release.
 */
using AppWriter.Helpers;
using AppWriter.Interop;
using AppWriter.GarveTec_API;
using AppWriter.Readers;
using AppWriter.Resources;
using AppWriter.TTS;
using AppWriter.Xaml.Elements;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using File = System.IO.File;
using MessageBox = System.Windows.MessageBox;

namespace AppWriter.Windows
{
    public partial class TextToSpeechFileWindow
    {
        /// <summary>
        /// Passed as the bit-rate argument to WaveToMp3Converter.Convert for every conversion.
        /// </summary>
        private const int _mp3BitRate = 64000;

        public Thickness BorderMargin
        {
            get { return TextToSpeechBorder.Margin; }
            set { TextToSpeechBorder.Margin = value; }
        }


        /// <summary>
        /// Zero until Window_Loaded; the mouse handlers change extended styles through it.
        /// </summary>
        private IntPtr _handle = IntPtr.Zero;
        private readonly AppWriterService _service;
        /// <summary>
        /// Written on the UI thread by CancelButton_Click and read on the synthesis task after
        /// SynthesizeJob returns.
        /// </summary>
        private bool _isCancelled;
        /// <summary>
        /// Captured once in the constructor so UpdateWindow can restore the look after the Creating
        /// and NoClipBoardChange states change it.
        /// </summary>
        private FontWeight _originalWeight;
        private Brush _originalBrush;
        
        private enum TTSStatus
        {
            Ready,
            Creating,
            NoClipBoardChange,
            TextLengthExceededError,
            UnexpectedError,
            Done
        }

        private TTSStatus _status;

        public TextToSpeechFileWindow(AppWriterService service)
        {
            InitializeComponent();
            _service = service;
            _service.MouseUp += _service_MouseUp;
            _service.MouseDown += _service_MouseDown;
           
            // The template is applied before VectorImageBrush is read into _originalBrush just
            // below.
            StartButtonIcon.ApplyTemplate();

            _originalWeight = TextToSpeechStartText.FontWeight;
            _originalBrush = StartButtonIcon.VectorImageBrush;
        }

        private void UpdateWindow()
        {
            // Everything is reset first, including enabling the start button and restoring its
            // colours, so each case only applies its own changes.
            TextToSpeechStartText.Visibility = Visibility.Hidden;
            TextLengthExceededErrorText.Visibility = Visibility.Hidden;
            UnexpectedErrorText.Visibility = Visibility.Hidden;
            MakingAudioFileStackPanel.Visibility = Visibility.Hidden;

            StartButton.IsEnabled = true;
            StartButtonIcon.VectorImageBrush = _originalBrush;
            StartButtonLabel.Foreground = _originalBrush;

            switch (_status)
            {
                case TTSStatus.Ready:
                    TextToSpeechStartText.Visibility = Visibility.Visible;
                    TextToSpeechStartText.FontWeight = _originalWeight;
                    break;
                case TTSStatus.Creating:
                    MakingAudioFileStackPanel.Visibility = Visibility.Visible;
                    StartButton.IsEnabled = false;
                    StartButtonIcon.VectorImageBrush = Brushes.DarkGray;
                    StartButtonLabel.Foreground = Brushes.DarkGray;
                    break;
                case TTSStatus.NoClipBoardChange:
                    TextToSpeechStartText.Visibility = Visibility.Visible;
                    // The same prompt as Ready is shown, but in bold, to mark that the last
                    // attempt found no text.
                    TextToSpeechStartText.FontWeight = FontWeights.DemiBold;
                    break;
                case TTSStatus.TextLengthExceededError:
                    TextLengthExceededErrorText.Visibility = Visibility.Visible;
                    break;
                case TTSStatus.UnexpectedError:
                    UnexpectedErrorText.Visibility = Visibility.Visible;
                    break;
                case TTSStatus.Done:
                    // Hiding raises Window_IsVisibleChanged with false, which posts the closed
                    // analytics event.
                    this.Hide();
                    break;
            }
        }

        /// <summary>
        /// Proposes the Documents folder with a timestamped name, e.g. the translated prefix, a
        /// space, then yyyy-MM-dd HH.mm.ss and ".mp3"; the time uses dots because Windows file
        /// names cannot contain colons. Returns null when the user cancels the dialog.
        /// </summary>
        private string CreateFilePath(Codec codec)
        {
            var extension = (codec == Codec.MP3) ? ".mp3" : ".wav";
            var initialFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var proposedFileName = Translations.Audio_file_from_AW + " " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + extension;            
            var filePath = Path.Combine(initialFolder, proposedFileName);

            // The dialog appears only when the proposed name already exists or cannot be written;
            // otherwise the file is saved without asking.
            if (File.Exists(filePath) || !FileHelper.IsWritable(filePath))
            {
                // The filter has the form "label |*.mp3" or "label |*.wav", so the dialog lists
                // only files with the chosen extension.
                var filter = (codec == Codec.MP3) ? Translations.MP3_files + " |*" + extension : Translations.WAV_files + " |*" + extension;
                filePath = PromptForSaveLocation(filePath, filter);
            }
            return filePath;
        }

        /// <summary>
        /// Repeats the dialog until the user picks a name that either does not exist yet or exists
        /// and is writable; closing the dialog returns null. A name that does not exist is accepted
        /// without a write check.
        /// </summary>
        private string PromptForSaveLocation(string filePath, string filter)
        {
            var saveFileDialog = new SaveFileDialog
            {
                Filter = filter,
                Title = Translations.Save_As,
                InitialDirectory = Path.GetDirectoryName(filePath),
                FileName = filePath,
                AddExtension = true
            };
            
            while (true)
            {
                if (saveFileDialog.ShowDialog(this) != true)
                {
                    return null;
                }
                if (File.Exists(saveFileDialog.FileName) && !FileHelper.IsWritable(saveFileDialog.FileName))
                {
                    MessageBox.Show(this, Translations.Cannot_save_no_permission_or_file_in_use, Translations.Error);
                    continue;
                }
                break;
            }
            
            return saveFileDialog.FileName;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _handle = new WindowInteropHelper(this).Handle;            
            // The handle is added to the service ignore list as soon as the window is loaded.
            AppWriterService.AddWindowToIgnoreList(_handle);
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                // Each time the window is shown it starts from Ready, dropping any error from the
                // previous run.
                _status = TTSStatus.Ready;
                UpdateWindow();
            }
            else
            {
                _service.GoogleAnalyticsHelper.PostEvent("CreateAudioFileClosed", "Feature", "Audio File");
            }
        }

        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            // Creating disables the start button before the selection is read, so a second click
            // cannot start another job.
            _status = TTSStatus.Creating;
            UpdateWindow();

            // The clipboard is emptied before GetSelectedText runs on the UI thread; an empty or
            // whitespace-only result gives NoClipBoardChange and no job starts.
            System.Windows.Clipboard.Clear();
            var selectedText = _service.GetSelectedText(HasSelectionContext.Other);

            if (string.IsNullOrWhiteSpace(selectedText))
            {
                _status = TTSStatus.NoClipBoardChange;
                UpdateWindow();
            }
            else
            {
                var customData = new Dictionary<string, string>()
                {
                    {"character_count", selectedText.Length.ToString()},
                };
                _service.GoogleAnalyticsHelper.PostEvent("TextSelected", "Feature", "Audio File", customData);

                // The flag is reset for each job, before its task starts, so a cancel that comes
                // first still counts. It is set by CancelButton on the UI thread and checked only
                // after SynthesizeJob returns.
                _isCancelled = false;
                Task.Factory.StartNew(() =>
                {
                    // Deleted at the end, whether the audio was saved or not.
                    string tmpFilePath = null;
                    try
                    {
                        // ttsResult is disposed only after the Dispatcher.Invoke below has
                        // returned, since Invoke waits for the save dialog and the copy to finish.
                        using (var ttsResult = _service.SynthesizeJob(selectedText, 600))
                        {
                            // A cancelled job writes nothing, but still reaches Done below, which
                            // hides the window.
                            if (!_isCancelled)
                            {
                                // The temp file already exists empty; the URI and stream branches
                                // overwrite it.
                                tmpFilePath = Path.GetTempFileName();

                                if (ttsResult is UriTTSResult uriTtsResult)
                                {
                                    using (var client = new WebClient())
                                    {
                                        client.DownloadFile(uriTtsResult.Uri, tmpFilePath);
                                    }
                                }
                                else if (ttsResult is StreamTTSResult streamTtsResult)
                                {
                                    using (var memoryStream = new MemoryStream())
                                    {
                                        streamTtsResult.Stream.CopyTo(memoryStream);
                                        File.WriteAllBytes(tmpFilePath, memoryStream.ToArray());
                                    }
                                }
                                else if (ttsResult is FileTTSResult fileTtsResult)
                                {
                                    // The empty temp file is deleted first because File.Move
                                    // throws when the destination exists.
                                    File.Delete(tmpFilePath);
                                    File.Move(fileTtsResult.FilePath, tmpFilePath);
                                }
                                else
                                {
                                    throw new Exception("Unsupported type of " + typeof(TTSResult).ToString());
                                }

                                // Only WAVE results that CanConvert accepts are converted; other
                                // codecs are kept as they are.
                                if ((ttsResult.SoundCodec == Codec.WAVE) && (WaveToMp3Converter.CanConvert(tmpFilePath)))
                                {
                                    /// Take WAVE => MP3
                                    try
                                    {
                                        //Create MP3 file somewhere
                                        string tmpMp3FilePath = Path.Combine(Path.GetDirectoryName(tmpFilePath), $"{Path.GetFileNameWithoutExtension(tmpFilePath)}.mp3");

                                        //Convert WAVE => MP3
                                        WaveToMp3Converter.Convert(tmpFilePath, tmpMp3FilePath, _mp3BitRate);

                                        //Delete WAVE file and use MP3 going forward
                                        File.Delete(tmpFilePath);
                                        // tmpFilePath now points at the MP3, so the finally block
                                        // deletes the MP3 rather than the already removed WAVE.
                                        tmpFilePath = tmpMp3FilePath;
                                        ttsResult.SoundCodec = Codec.MP3;
                                    }
                                    catch (Exception ex)
                                    {
                                        // On failure tmpFilePath and SoundCodec still describe the
                                        // WAVE file, so it is saved as .wav.
                                        Logger.LogExeption(ex, ex.Message);
                                        /// Just revert to WAV, if we cannot convert to MP3
                                    }
                                }

                                Dispatcher.Invoke(new Action(() =>
                                {
                                    // Runs synchronously on the UI thread, so the save dialog is
                                    // owned by this window while the task waits.
                                    var filePath = CreateFilePath(ttsResult.SoundCodec);
                                    _service.GoogleAnalyticsHelper.PostEvent("AudioFileDownloadSelected", "Feature", "Audio File");
                                    if (!string.IsNullOrEmpty(filePath))
                                    {
                                        // Overwrite is allowed because the dialog path may be an
                                        // existing file the user chose in PromptForSaveLocation.
                                        File.Copy(tmpFilePath, filePath, true);

                                        // Opens Explorer with the saved file selected; the quotes
                                        // keep paths with spaces whole.
                                        System.Diagnostics.Process.Start("explorer.exe", string.Format("/select,\"{0}\"", filePath));
                                    }
                                    else
                                    {
                                        // When no path is chosen the temp file goes now; the
                                        // finally block deletes it again, which does nothing
                                        // because File.Delete ignores a missing file.
                                        File.Delete(tmpFilePath);
                                    }
                                }));
                            }
                        }

                        // Reached both after a save and after a cancel, so in both cases
                        // UpdateWindow hides the window.
                        _status = TTSStatus.Done;
                    }
                    catch (TextLengthExceededTTSException ex)
                    {
                        Logger.LogExeption(ex, ex.Message);
                        _status = TTSStatus.TextLengthExceededError;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogExeption(ex, ex.Message);
                        // The message text is set before the status changes, so UpdateWindow shows
                        // the filled-in text.
                        Dispatcher.Invoke(new Action(() =>
                        {
                            UnexpectedErrorText.Text = string.Format(Translations.Unexpected_error_with_code, ex.Message);
                        }));

                        _status = TTSStatus.UnexpectedError;
                    }
                    finally
                    {
                        // Runs on every path, so the status set above is always shown, and the
                        // temp file is removed whether it was copied or not.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            UpdateWindow();
                        }));
                        if (tmpFilePath != null)
                        {
                            File.Delete(tmpFilePath);
                        }
                    }
                });
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _isCancelled = true;
            // The window hides immediately; the task keeps running until SynthesizeJob returns and
            // then skips saving because of the flag.
            _service.CancelSynthesis();            
            this.Hide();
        }
        
        /// <summary>
        /// Remembers that a left press began over StartButton, so the matching MouseUp knows to
        /// undo the style change.
        /// </summary>
        private System.Windows.Controls.Button _mouseDownButton;

        private void _service_MouseDown(object sender, System.Windows.Forms.HandledMouseEventArgs e)
        {
            // IsMouseOver is read through Dispatcher.Invoke so it is evaluated on the UI thread;
            // other buttons and presses elsewhere are ignored.
            if(e.Button == System.Windows.Forms.MouseButtons.Left && Dispatcher.Invoke(() => StartButton.IsMouseOver))
            {
                _mouseDownButton = StartButton;
                // The OR adds WS_EX_NOACTIVATE and keeps every other extended style bit.
                WinApi.SetWindowLong(_handle, WinApi.GWL_EXSTYLE,
                                        WinApi.GetWindowLong(_handle, WinApi.GWL_EXSTYLE) | WinApi.WS_EX_NOACTIVATE);
            }
        }
        

        private void _service_MouseUp(object sender, System.Windows.Forms.HandledMouseEventArgs e)
        {
            // Any button release clears the style, but only after a recorded press; the AND with
            // the complement removes WS_EX_NOACTIVATE and leaves the other bits as they are.
            if(_mouseDownButton != null)
            {
                WinApi.SetWindowLong(_handle, WinApi.GWL_EXSTYLE,
                    WinApi.GetWindowLong(_handle, WinApi.GWL_EXSTYLE) & ~WinApi.WS_EX_NOACTIVATE);
                _mouseDownButton = null;
            }
        }
    }
}
