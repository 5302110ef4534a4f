using System;
using System.Windows;
using System.Windows.Automation;
using AppWriter.Helpers;

namespace AppWriter
{
    public class ElementChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The element the screen reader reads: its text and where it is on the screen, in pixels.
    /// </summary>
    public class ScreenReaderElement
    {
        public Rect BoundingRectangle { get; }
        public string Text { get; }

        public ScreenReaderElement(Rect boundingRectangle, string text)
        {
            BoundingRectangle = boundingRectangle;
            Text = text;
        }
    }

    public class ReadingEventArgs : EventArgs
    {
        public ScreenReaderElement ScreenReaderElement { get; }

        public ReadingEventArgs(ScreenReaderElement screenReaderElement)
        {
            ScreenReaderElement = screenReaderElement;
        }
    }

    /// <summary>
    /// Follows the keyboard focus through UI Automation (Windows only). Every focus change raises
    /// ElementChanged; with the profile's screen reader on, the newly focused element is read aloud
    /// and Reading tells where it is.
    /// </summary>
    public class ScreenReader
    {
        private readonly AppWriterService _service;

        public event EventHandler<ElementChangedEventArgs> ElementChanged;
        public event EventHandler<ReadingEventArgs> Reading;

        public ScreenReader(AppWriterService service)
        {
            _service = service;
        }

        public void Start()
        {
            Automation.AddAutomationFocusChangedEventHandler(OnFocusChanged);
        }

        public void Stop()
        {
            Automation.RemoveAutomationFocusChangedEventHandler(OnFocusChanged);
        }

        /// <summary>
        /// Raised on a UI Automation thread.
        /// </summary>
        private void OnFocusChanged(object sender, AutomationFocusChangedEventArgs e)
        {
            try
            {
                ElementChanged?.Invoke(this, new ElementChangedEventArgs());

                var element = sender as AutomationElement;
                if (element == null || _service.Profile == null || !_service.Profile.ScreenReader)
                {
                    return;
                }

                var current = element.Current;
                if (string.IsNullOrWhiteSpace(current.Name))
                {
                    return;
                }

                Reading?.Invoke(this, new ReadingEventArgs(new ScreenReaderElement(current.BoundingRectangle, current.Name)));

                _service.StopReading();
                _service.ReadTextAsync(current.Name);
            }
            catch (Exception exc)
            {
                Logger.LogExeption(exc, exc.Message);
            }
        }
    }
}
