using System;

namespace Seltanex.Updater
{
    /// <summary>
    /// TextWriterEventArgs.
    /// </summary>
    internal class TextWriterEventArgs : EventArgs
    {
        /// <summary>
        /// The Text.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// TextWriterEventArgs constructor.
        /// </summary>
        /// <param name="text">The text</param>
        /// <param name="isError">bool</param>
        public TextWriterEventArgs(string text, bool isError)
        {
            // IsError decides whether the panel shows the text in the error colour.
            Text = text;
            IsError = isError;
        }

        /// <summary>
        /// bool IsError.
        /// </summary>
        public bool IsError { get; set; }
    }
}
