/*
 * A TextWriter that stands in for Console.Out and turns each character or character run written
 * into a TextChanged event. WriteLine first puts a timestamp before the text.
 */
using System;
using System.IO;
using System.Text;

namespace Seltanex.Updater
{
    /// <summary>
    /// Takes the place of Console.Out and raises TextChanged with each piece of text written.
    /// </summary>
    internal class ConsoleWriter : TextWriter
    {
        public event TextChangedEvent TextChanged;

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }

        public override void Write(char value)
        {
            OnTextChanged(value.ToString());
        }

        public override void Write(char[] buffer, int index, int count)
        {
            OnTextChanged(new string(buffer, index, count));
        }

        public override void WriteLine(string value)
        {
            // The timestamp goes in front of the value before the base writes it. The log test
            // expects a date and time followed by one space.
            base.WriteLine(DateTime.Now.ToStringFormatted() + value);
        }

        private void OnTextChanged(string text)
        {
            // Copying the delegate to a local first means that a handler removed between the check
            // and the call cannot leave a null being invoked.
            var handler = TextChanged;
            if (handler != null)
                handler(this, new TextWriterEventArgs(text, false));
        }
    }
}
