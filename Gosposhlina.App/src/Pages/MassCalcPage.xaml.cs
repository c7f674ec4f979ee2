/*
 * Mass-calculation page that takes over pasting into the amounts box. The paste handler reads
 * clipboard text after an await, drops the paste if the box changed meanwhile, reduces the text to
 * lines via AmountTextParser and inserts them in place of the selection. It adds line breaks so
 * the inserted lines stay apart from their neighbours, and it reports the outcome through the view
 * model's PasteStatus.
 */
using System;
using System.Runtime.InteropServices;
using Gosposhlina.App.ViewModels;
using Gosposhlina.Core.Formatting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace Gosposhlina.App.Pages
{
    public sealed partial class MassCalcPage : Page
    {
        /// <summary>
        /// Created once with the page, so PasteStatus written by the handler stays on the same view
        /// model instance.
        /// </summary>
        public MassCalcViewModel Vm { get; } = new MassCalcViewModel();

        public MassCalcPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null, empty or whitespace-only text collapses; any other text is visible.
        /// </summary>
        public static Visibility TextVisibility(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return Visibility.Visible;
            }
            return Visibility.Collapsed;
        }

        private async void AmountsInput_Paste(object sender, TextControlPasteEventArgs e)
        {
            // Marking the event handled stops the default paste, so only the parsed lines are ever
            // inserted and each early return leaves the box as it was.
            e.Handled = true;
            var box = (TextBox)sender;
            // Captured before the await so the check after it can detect edits.
            int selectionStart = box.SelectionStart;
            int selectionLength = box.SelectionLength;
            string originalText = box.Text;

            try
            {
                DataPackageView content = Clipboard.GetContent();
                if (!content.Contains(StandardDataFormats.Text))
                {
                    return;
                }

                string clipboardText = await content.GetTextAsync();

                // The user may have edited the box while the clipboard was being read.
                if (box.Text != originalText || box.SelectionStart != selectionStart || box.SelectionLength != selectionLength)
                {
                    return;
                }

                string lines = AmountTextParser.ExtractLines(clipboardText);
                if (lines.Length == 0)
                {
                    Vm.PasteStatus = "В тексте буфера обмена не найдено чисел.";
                    return;
                }

                // Adds a break only when the preceding character is not one, so "12" with the
                // caret at 2 becomes "12", a break, then the new lines.
                if (selectionStart > 0)
                {
                    char before = originalText[selectionStart - 1];
                    if (before != '\r' && before != '\n')
                    {
                        lines = Environment.NewLine + lines;
                    }
                }

                if (selectionStart + selectionLength < originalText.Length)
                {
                    char after = originalText[selectionStart + selectionLength];
                    if (after != '\r' && after != '\n')
                    {
                        lines += Environment.NewLine;
                    }
                }

                box.SelectedText = lines;
                // Puts the caret after the inserted text, including any added line breaks; the box
                // keeps each line break as one character.
                box.SelectionStart = selectionStart + lines.Replace("\r\n", "\r").Length;
                // For example, inserting a CRLF then "5" at position 2 gives a caret at 4, not 5.
                box.SelectionLength = 0;
                Vm.PasteStatus = "";
            }
            catch (Exception ex) when (ex is COMException || ex is UnauthorizedAccessException)
            {
                // Only clipboard COM and access failures are caught; the box is left unchanged.
                Vm.PasteStatus = "Не удалось прочитать буфер обмена. Повторите вставку.";
            }
        }
    }
}
