// Stand-in for TextBox.PlaceholderText, which .NET Framework 4.8 and Mono's Windows Forms lack.
// Mono's TextBox draws no hint, so the text is only kept with the box.
using System.Runtime.CompilerServices;

namespace System.Windows.Forms;

internal static class PlaceholderTextStandIn
{
    private static readonly ConditionalWeakTable<TextBox, string> Texts = new();

    extension(TextBox textBox)
    {
        public string PlaceholderText
        {
            get => Texts.TryGetValue(textBox, out var text) ? text : "";
            set { Texts.Remove(textBox); Texts.Add(textBox, value); }
        }
    }
}
