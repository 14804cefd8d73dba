/*
 * Modal one-line prompt: Ask shows the label and the initial text preselected for overwriting. It
 * returns the text only when OK set DialogResult to true; any other way of closing gives null.
 */
using System.Windows;

namespace VPrinter.Viewer;

/// <summary>1 行の文字列を尋ねるダイアログ。</summary>
public partial class PromptWindow : Window
{
    private PromptWindow()
    {
        InitializeComponent();
    }

    /// <summary>入力された文字列。キャンセルなら null。</summary>
    public static string? Ask(Window owner, string title, string label, string initialText)
    {
        var dlg = new PromptWindow { Owner = owner, Title = title };
        dlg.Prompt.Content = label;
        dlg.Answer.Text = initialText;
        dlg.Answer.SelectAll();
        dlg.Answer.Focus();
        return dlg.ShowDialog() == true ? dlg.Answer.Text : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
