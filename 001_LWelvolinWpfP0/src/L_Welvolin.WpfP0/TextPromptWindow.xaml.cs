/*
 * Dialog that asks for one line of text: the caller supplies the title, the prompt and the
 * starting text, then reads Value once DialogResult is true.
 */
using System.Windows;

namespace L_Welvolin.WpfP0
{
    public partial class TextPromptWindow : Window
    {
        /// <summary>
        /// Reads the text box live, so it also holds edited text after Cancel.
        /// </summary>
        public string Value => ValueBox.Text;
        public TextPromptWindow(string title, string prompt, string initial)
        {
            InitializeComponent();
            Title = title;
            PromptText.Text = prompt;
            ValueBox.Text = initial;
            // Focus and select-all wait for Loaded, so typing replaces the initial text at once.
            Loaded += (_, _) => { ValueBox.Focus(); ValueBox.SelectAll(); };
        }
        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
