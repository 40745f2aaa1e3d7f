/*
 * Shows status messages in one WPF TextBlock and keeps every message in an in-memory history. Each
 * of the public methods success, info, warn and error appends a timestamped GUIMessage and
 * re-renders at once. In Row mode the block shows only the newest message, and its background
 * colour follows the message type. In List mode the block lists up to 100 recent messages, newest
 * first, and the background is left unchanged. changeLogType switches the mode and re-renders
 * immediately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;


namespace WinConfiguratorWPF
{
    /// <summary>
    /// Вывод сообщений клиенту
    /// </summary>
    public class GUIMessager
    {
        /// <summary>
        /// Caps how many history entries List mode writes into the block; the history list itself
        /// is never trimmed.
        /// </summary>
        const int maxElementToRender = 100;

        public ENLogType logType { get; private set; } = ENLogType.Row;

        private SolidColorBrush successBrush = null;

        private List<GUIMessage> messages = new List<GUIMessage>();
        /// <summary>
        /// Окно статусных сообщений
        /// </summary>
        private TextBlock statusBlock = null;  

        public static readonly Brush backgroundBrush =
            new SolidColorBrush(Color.FromRgb(236, 236, 236));   
        public static readonly Brush controlBackgroundBrush =
            new SolidColorBrush(Color.FromRgb(255, 255, 255));   
        public static readonly Brush controlBackgroundBrushBold =
            new SolidColorBrush(Color.FromRgb(250, 250, 250));   
        public static readonly Brush controlUIBrush =
           new SolidColorBrush(Color.FromRgb(243, 253, 255));
        public static readonly Brush controlUIBrushBold =
              new SolidColorBrush(Color.FromRgb(234, 246, 251));
        public static readonly Brush controlUIChangedBrush =
          new SolidColorBrush(Color.FromRgb(190, 228, 205));
        public static readonly Brush controlUIErrorBrush =
           new SolidColorBrush(Color.FromRgb(255, 206, 206)); 


        public GUIMessager(TextBlock statusBlock)
        {
            this.statusBlock = statusBlock;
            // Parsed from an ARGB hex string and used as the Row-mode background for Success
            // messages.
            successBrush =(SolidColorBrush) new BrushConverter().ConvertFrom("#FFF0F0F0");
        }

        public void changeLogType(ENLogType logType)
        {
            this.logType = logType;
            // Re-renders at once, so switching mode updates the block without waiting for a new
            // message.
            renderMessage();
        }

        /// <summary>
        /// Обновить статусное окно для соответствующего сообщения
        /// </summary>
        /// <param name="message"></param>
        private void renderMessage(GUIMessage message)
        {
            // No-op before any message exists, or when no block was given.
            if (statusBlock == null || message == null)
                return;

            // Each of the four message types maps to one background brush; the text format below
            // is the same for all of them.
            switch (message.type)
            {
                case ENMessageType.Success:
                    statusBlock.Background = successBrush;
                    break;
                case ENMessageType.Info:
                    statusBlock.Background = backgroundBrush;
                    break;
                case ENMessageType.Warn:
                    statusBlock.Background = Brushes.Wheat;
                    break;                
                case ENMessageType.Error:
                    statusBlock.Background = Brushes.OrangeRed;
                    break;
            }

            // The text reads "long date long time | category | message", using the current
            // culture's date and time formats.
            statusBlock.Text = message.ts.ToLongDateString() + " " +
                               message.ts.ToLongTimeString() + " | " +
                               message.category + " | " +
                               message.message;
        }

        /// <summary>
        /// обновить статусное окно
        /// </summary>
        private void renderMessage()
        {
            // Row mode hands off to the single-message renderer, which also sets the background.
            if (logType == ENLogType.Row)
            {
                // Before the first message there is nothing to show
                GUIMessage message = messages.LastOrDefault();
                renderMessage(message);
            }
            else
            {
                // List mode rebuilds the whole text on every call, starting from the newest
                // message.
                statusBlock.Text = "";
                for (int i = messages.Count - 1; i >= 0; i--)
                {
                    // Stops after 100 entries: with 150 messages, i runs from 149 down to 50 (100
                    // lines), and at i = 49 the value 150 - 49 = 101 exceeds the cap.
                    if (messages.Count - i > maxElementToRender)
                    {
                        break;
                    }
                    GUIMessage message = messages[i];
                    // Each entry ends with CRLF, so the block shows one message per line.
                    statusBlock.Text += message.ts.ToLongDateString() + " " +
                                        message.ts.ToLongTimeString() + " | " +
                                        message.category + " | " +
                                        message.message + "\r\n";
                }
            }
        }

        /// <summary>
        /// Every message is kept in the history and shown in the current log mode: the new one
        /// alone, or the history list with it.
        /// </summary>
        private void addMessage(string message, string category,
            ENMessageType type)
        {
            messages.Add(new GUIMessage(message,category, type));
            renderMessage();
        }

        public void success(string message, string category) 
            => addMessage(message, category, ENMessageType.Success);

        public void info(string message, string category)
            => addMessage(message, category, ENMessageType.Info);
        public void warn(string message, string category)
            => addMessage(message, category, ENMessageType.Warn);

        public void error(string message, string category)
            => addMessage(message, category, ENMessageType.Error);

    }

    class GUIMessage
    {
        public DateTime ts { get; private set; }
        public string message { get; private set; }
        public string category { get; private set; }
        public ENMessageType type { get; private set; }

        public GUIMessage(string message, string category, ENMessageType type)
        {
            this.message = message;
            this.category = category;
            this.type = type;
            // The timestamp is local time, taken when the message is created, which is when
            // addMessage runs.
            this.ts = DateTime.Now;
        }
    }

    /// <summary>
    /// Тип сообщения (цвет статусного окна)
    /// </summary>
    public enum ENMessageType { Success, Info, Warn, Error }

    /// <summary>
    /// Режим вывода сообщений: Row - только последнее, List - история
    /// </summary>
    public enum ENLogType { Row, List }
}
