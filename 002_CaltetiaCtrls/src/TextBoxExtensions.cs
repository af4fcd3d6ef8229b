/*
 * Adds helpers to the WPF TextBox; SetText and AppendText may be called from any thread and run
 * the change on the box's dispatcher thread.
 */
using System;
using System.Windows.Controls;

namespace CaltetiaCtrls
{
    public static class TextBoxExtensions
    {
        public static void ClearAndFocus(this TextBox textBox)
        {
            // Each helper throws ArgumentNullException for a null box before touching it.
            if (textBox == null) { throw new ArgumentNullException("textBox"); }
            textBox.Clear();
            textBox.Focus();
        }

        public static void SetTextAndSelectAll(this TextBox textBox, string text)
        {
            if (textBox == null) { throw new ArgumentNullException("textBox"); }
            textBox.Text = text;
            textBox.SelectAll();
        }

        /// <summary>
        /// 安全的设置文本
        /// </summary>
        /// <param name="textBox"> TextBox实例 </param>
        /// <param name="text"> 要显示的文本 </param>
        public static void SetText(this TextBox textBox, string text)
        {
            if (textBox == null) { throw new ArgumentNullException("textBox"); }
            // Off the UI thread the update is marshalled with Dispatcher.Invoke, which blocks the
            // caller until the UI thread has run it.
            if (textBox.Dispatcher.CheckAccess())
            {
                textBox.Text = text;
            }
            else
            {
                textBox.Dispatcher.Invoke(
                    () => textBox.Text = text
                );
            }
        }

        /// <summary>
        /// 安全的追加文本
        /// </summary>
        /// <param name="textBox"> TextBox实例 </param>
        /// <param name="text"> 要显示的文本 </param>
        public static void AppendText(this TextBox textBox, string text)
        {
            if (textBox == null) { throw new ArgumentNullException("textBox"); }
            if (textBox.Dispatcher.CheckAccess())
            {
                // This resolves to the TextBox instance method, which C# prefers over this
                // extension of the same signature, so it does not recurse.
                textBox.AppendText(text);
            }
            else
            {
                textBox.Dispatcher.Invoke(() =>
                    textBox.AppendText(text)
                );
            }
        }
    }
}
