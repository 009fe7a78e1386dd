using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using WelmeVo;

namespace WelmeVo.Example
{
    /// <summary>
    /// A host app's part and no more: a form with a status line that, once shown, prints the codec
    /// announcement, encodes and decodes one frame, and runs a manual update check.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Form form = new Form { Text = "WelmeVo example", Width = 480, Height = 100 };
            Label status = new Label { Dock = DockStyle.Fill };
            form.Controls.Add(status);
            form.Shown += async (sender, args) =>
            {
                foreach (KeyValuePair<string, object> item in VideoCodecCapabilities.ToAnnouncement())
                {
                    Console.WriteLine("announcement " + item.Key + ": " + item.Value);
                }
                using (H264MediaFoundationCodec codec = new H264MediaFoundationCodec())
                using (Bitmap frame = new Bitmap(320, 180))
                {
                    using (Graphics graphics = Graphics.FromImage(frame))
                    {
                        graphics.Clear(Color.SteelBlue);
                        graphics.FillEllipse(Brushes.Orange, 100, 40, 120, 100);
                    }
                    Dictionary<string, object> payload;
                    int encodedBytes;
                    string reason;
                    bool encoded = codec.TryEncode(frame, null, false, 1, out payload, out encodedBytes, out reason);
                    Console.WriteLine("encode: " + encoded + ", " + encodedBytes + " bytes: " + reason);
                    Bitmap decoded = null;
                    if (encoded)
                    {
                        bool decodedOk = codec.TryDecode(payload, out decoded, out reason);
                        Console.WriteLine("decode: " + decodedOk + (decoded != null ? ", " + decoded.Width + "x" + decoded.Height : "") + ": " + reason);
                    }
                }
                await AppUpdater.CheckNow("client", form, message =>
                {
                    status.Text = message;
                    Console.WriteLine("update: " + message);
                }, () => true);
                // AppUpdater closes the form itself when it starts the installer; any other outcome
                // ends here, after the statuses already queued on the form.
                if (!form.IsDisposed)
                {
                    form.BeginInvoke(new Action(form.Close));
                }
            };
            Application.Run(form);
        }
    }
}
