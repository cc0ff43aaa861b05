using System.Windows.Controls;

namespace BRIRENEX.UsbProxy.Installer
{
    /// <summary>
    /// Protokollausgabe in eine WPF-Textbox.
    /// </summary>
    public class TLog : ILog
    {
        /// <summary>
        /// Textbox, in die die Protokollmeldungen mit Zeitstempel geschrieben werden.
        /// </summary>
        
        private TextBox _textbox;
        public TLog(TextBox textbox) // Konstruktor für WPF-Anwendungen, bei dem eine Textbox übergeben wird
        {
            _textbox = textbox;
        }

        public void Log(string message)
        {
            // Touches the TextBox, so Log must be called on the thread that owns it. Example line,
            // in local time: "[14:05:09] Starte Dienst...".
            _textbox.AppendText($"[{System.DateTime.Now:HH:mm:ss}] {message}\n");
            _textbox.ScrollToEnd();
        }
    }
}
