/*
 * Three code-built WPF windows used by the ribbon: a news window, an error box and a progress
 * dialog. The news and error windows read their texts from a ResourceManager and dock a close
 * button at the bottom above wrapped text. The progress dialog starts its worker once loaded and,
 * on completion, either closes or shows a result with an OK button.
 */
using System;
using System.ComponentModel;
using System.Resources;
using System.Windows;
using System.Windows.Controls;

namespace AddinRibbon
{
    /// <summary>The add-in's news, from the resources, with a close button; closing raises Closing.</summary>
    public class NewsWindow : Window
    {
        public NewsWindow(ResourceManager Manager)
        {
            // GetString returns null for a missing key, which leaves the title empty.
            Title = Manager.GetString("NewsTitle");
            Width = 420;
            Height = 260;
            var close = new Button { Content = Manager.GetString("Close"), Width = 90, Margin = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Right };
            close.Click += (s, e) => Close();
            var panel = new DockPanel();
            // The button is docked to the bottom and added first, because a DockPanel lets its
            // last child, the text, fill the remaining space.
            DockPanel.SetDock(close, Dock.Bottom);
            panel.Children.Add(close);
            panel.Children.Add(new TextBlock { Text = Manager.GetString("NewsText"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10) });
            Content = panel;
        }
    }

    /// <summary>A modal error message with an OK button.</summary>
    public class CustomizedErrorMsgBox : Window
    {
        public CustomizedErrorMsgBox(string Message, ResourceManager Manager = null)
        {
            // Without a manager, or with a missing string, the texts fall back to "Error" and
            // "OK".
            Title = Manager?.GetString("ErrorTitle") ?? "Error";
            Width = 400;
            Height = 180;
            ResizeMode = ResizeMode.NoResize;
            // IsDefault makes Enter close the box.
            var ok = new Button { Content = Manager?.GetString("OK") ?? "OK", Width = 90, Margin = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
            ok.Click += (s, e) => Close();
            var panel = new DockPanel();
            DockPanel.SetDock(ok, Dock.Bottom);
            panel.Children.Add(ok);
            panel.Children.Add(new TextBlock { Text = Message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10) });
            Content = panel;
        }
    }

    /// <summary>
    /// Runs the worker while it shows the message; when the worker ends, closes, or shows the fail
    /// message when Success() is false (and the success message, where one is given, when true).
    /// </summary>
    public class ProgressDialog : Window
    {
        public ProgressDialog(ResourceManager Manager, BackgroundWorker Worker, string Message, Func<bool> Success, string SuccessMessage, string FailMessage)
        {
            Width = 380;
            Height = 150;
            ResizeMode = ResizeMode.NoResize;
            var text = new TextBlock { Text = Message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10) };
            var bar = new ProgressBar { IsIndeterminate = true, Height = 16, Margin = new Thickness(10) };
            var panel = new StackPanel();
            panel.Children.Add(text);
            panel.Children.Add(bar);
            Content = panel;
            // BackgroundWorker raises this on the context that called RunWorkerAsync, which is the
            // window's thread via Loaded, so the controls can be changed here.
            Worker.RunWorkerCompleted += (s, e) =>
            {
                bar.IsIndeterminate = false;
                // A null message closes the dialog at once. For example, when Success() is true
                // and no success message was given, the dialog simply closes.
                string result = Success() ? SuccessMessage : FailMessage;
                if (result == null)
                {
                    Close();
                    return;
                }
                text.Text = result;
                var ok = new Button { Content = Manager.GetString("OK"), Width = 90, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(10) };
                ok.Click += (o, a) => Close();
                panel.Children.Add(ok);
            };
            // The worker starts only once the window has loaded.
            Loaded += (s, e) => Worker.RunWorkerAsync();
        }
    }
}
