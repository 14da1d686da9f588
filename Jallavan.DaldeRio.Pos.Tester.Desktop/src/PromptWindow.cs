/*
 * Holds two independent helpers. PromptWindow is a modal single-text-box dialog built entirely in
 * code, and the caller reads Value after it closes. RawPrinter turns receipt text into ESC/POS
 * bytes and sends them through the Windows spooler to the default printer, with no print dialog.
 * Every spooler failure or exception makes it return false.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DorleNix
{
    public sealed class PromptWindow : Window
    {
        private readonly TextBox _input = new TextBox
        {
            FontSize = 24, Margin = new Thickness(0, 12, 0, 12)
        };

        /// <summary>
        /// Reads the box directly, so it also returns the text when the dialog was cancelled; check
        /// DialogResult first.
        /// </summary>
        public string Value => _input.Text;

        public PromptWindow(string title, string label, string initial = "")
        {
            Title = title; Width = 460; Height = 210; WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
            _input.Text = initial;
            // IsDefault makes Enter trigger this button.
            var save = new Button { Content = "MENTÉS", Width = 120, Height = 42, IsDefault = true, Margin = new Thickness(8) };
            // IsCancel makes Escape close the window with DialogResult false, without any handler.
            var cancel = new Button { Content = "MÉGSE", Width = 120, Height = 42, IsCancel = true, Margin = new Thickness(8) };
            save.Click += (_, _) => { DialogResult = true; Close(); };
            var panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(new TextBlock { Text = label, FontSize = 18, FontWeight = System.Windows.FontWeights.SemiBold });
            panel.Children.Add(_input);
            panel.Children.Add(new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Children = { cancel, save } });
            Content = panel;
            // Focusing and selecting all the initial text after load lets typing replace it at
            // once.
            Loaded += (_, _) => { _input.Focus(); _input.SelectAll(); };
        }
    }

    internal static class RawPrinter
    {
        /// <summary>
        /// GetDefaultPrinter is called twice: first to learn the buffer size, then to fill the
        /// buffer.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winspool.drv", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDefaultPrinter(System.Text.StringBuilder name, ref int size);
        [System.Runtime.InteropServices.DllImport("winspool.drv", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out System.IntPtr handle, System.IntPtr defaults);
        [System.Runtime.InteropServices.DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(System.IntPtr handle);
        [System.Runtime.InteropServices.DllImport("winspool.drv", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(System.IntPtr handle, int level, [System.Runtime.InteropServices.In] DocInfo info);
        [System.Runtime.InteropServices.DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(System.IntPtr handle);
        [System.Runtime.InteropServices.DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(System.IntPtr handle);
        [System.Runtime.InteropServices.DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(System.IntPtr handle);
        [System.Runtime.InteropServices.DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(System.IntPtr handle, byte[] bytes, int count, out int written);
        /// <summary>
        /// The field order matches the spooler's level-1 document info: name, output file, data
        /// type. RAW makes the spooler pass the bytes through unchanged.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private sealed class DocInfo
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string Name = "Sarok Bolt nyugta";
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string? Output;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string DataType = "RAW";
        }
        /// <summary>
        /// Replaces the logo placeholder with plain text and encodes everything as UTF-8. ESC @
        /// resets the printer first, and each line gets a line feed. Three extra feeds and GS V 0
        /// (cut) end the job. Input "a\nb" gives "a\n" and "b\n"; a trailing "\n" adds one empty
        /// line.
        /// </summary>
        internal static byte[] BuildJob(string text)
        {
            text = text.Replace("[[5T_LOGO]]", "SAROK BOLT");
            using var output = new System.IO.MemoryStream();
            void Text(string value) => output.Write(System.Text.Encoding.UTF8.GetBytes(value));
            Text("\x1b@");
            foreach (var line in text.Split('\n')) Text(line + "\n");
            Text("\n\n\n\x1dV\0");
            return output.ToArray();
        }
        public static bool PrintDefault(string text)
        {
            // The thermal printer is configured by Windows/store setup and intentionally does not show a dialog on each sale.
            try
            {
                // The first call uses an empty buffer only to receive the required size in size.
                int size = 0; GetDefaultPrinter(new System.Text.StringBuilder(), ref size);
                if (size <= 0) return false;
                var sb = new System.Text.StringBuilder(size);
                if (!GetDefaultPrinter(sb, ref size) || !OpenPrinter(sb.ToString(), out var handle, System.IntPtr.Zero)) return false;
                try
                {
                    // Use the printer spooler's RAW ESC/POS path.
                    if (StartDocPrinter(handle, 1, new DocInfo()) == 0 || !StartPagePrinter(handle)) return false;
                    var bytes = BuildJob(text);
                    // The write counts as successful only if the spooler accepted every byte.
                    var written = WritePrinter(handle, bytes, bytes.Length, out var count) && count == bytes.Length;
                    // The page and document are ended whatever the write result, and their return
                    // values are not checked.
                    EndPagePrinter(handle); EndDocPrinter(handle);
                    return written;
                }
                finally { ClosePrinter(handle); }
            }
            catch { return false; }
        }
    }
}
