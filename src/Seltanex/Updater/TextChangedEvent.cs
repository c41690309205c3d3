/*
 * Declares the handler signature for text-change events carrying TextWriterEventArgs.
 */
namespace Seltanex.Updater
{
    internal delegate void TextChangedEvent(object sender, TextWriterEventArgs e);
}
