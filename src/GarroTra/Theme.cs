/*
 * Provides a dark colour palette, the embedded application icon and helper methods that create
 * styled labels, buttons and panels and add them to a parent control. BorderedPanel and
 * ActionButton paint their own rounded shapes through Theme.Rounded and clear to the parent's
 * background first, so their corners blend into it. UltraViewerSetup attaches a click handler to a
 * button that runs the installer work on a background thread and reports progress through a
 * caller-supplied feedback callback. That work either writes the embedded installer to a fresh
 * folder, checks its SHA-256 and runs it elevated, or opens the download page in the browser when
 * no installer is embedded.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace GarroTra
{
    internal static class Theme
    {
        public static readonly Color Canvas = Color.FromArgb(21, 23, 28);
        public static readonly Color Surface = Color.FromArgb(32, 35, 43);
        public static readonly Color Field = Color.FromArgb(24, 27, 34);
        public static readonly Color Line = Color.FromArgb(57, 64, 78);
        public static readonly Color Accent = Color.FromArgb(255, 211, 71);
        public static readonly Color Ink = Color.FromArgb(25, 21, 10);
        public static readonly Color Text = Color.FromArgb(246, 248, 252);
        public static readonly Color Muted = Color.FromArgb(184, 196, 216);
        public static readonly Color Green = Color.FromArgb(125, 224, 170);
        public static readonly Color Amber = Color.FromArgb(255, 215, 153);
        /// <summary>
        /// Set during static initialisation. It is null when the resource is missing, and AddMark
        /// then paints nothing.
        /// </summary>
        public static readonly Icon AppIcon = LoadIcon();

        private static Icon LoadIcon()
        {
            // The 48x48 size asks the Icon constructor for the closest matching image in the icon
            // file.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ALMERIO.ICON"))
                return stream == null ? null : new Icon(stream, 48, 48);
        }

        public static Control AddMark(Control parent, Rectangle bounds)
        {
            Label mark = new Label { Bounds = bounds, AccessibleName = "ALMERIO" };
            // On every repaint the icon is scaled to fill the label's client area, so resizing the
            // mark resizes the icon.
            mark.Paint += delegate(object sender, PaintEventArgs args)
            {
                if (AppIcon != null) args.Graphics.DrawIcon(AppIcon, mark.ClientRectangle);
            };
            parent.Controls.Add(mark);
            return mark;
        }

        public static Label AddLabel(
            Control parent, string text, Rectangle bounds, Color color,
            float size, bool bold)
        {
            Label label = new Label
            {
                Text = text,
                Bounds = bounds,
                ForeColor = color,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular)
            };
            parent.Controls.Add(label);
            return label;
        }

        public static Button AddAction(
            Control parent, string text, Rectangle bounds, bool soft)
        {
            // UseMnemonic is false and OnPaint draws with NoPrefix, so an ampersand in the text
            // shows literally and creates no access key.
            ActionButton button = new ActionButton(soft)
            {
                Bounds = bounds,
                Text = text.ToUpperInvariant(),
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 8.75F, FontStyle.Bold),
                UseMnemonic = false
            };
            parent.Controls.Add(button);
            return button;
        }

        public static Panel AddBox(Control parent, Rectangle bounds, Color fill)
        {
            BorderedPanel panel = new BorderedPanel { Bounds = bounds, BackColor = fill };
            parent.Controls.Add(panel);
            return panel;
        }

        public static GraphicsPath Rounded(Rectangle bounds, int radius)
        {
            // The corner diameter is capped by the shorter side so the arcs never overlap. For
            // example, radius 5 on a 100x6 rectangle gives min(10, 6) = 6, which makes the short
            // ends fully round.
            int diameter = Math.Min(radius * 2,
                Math.Min(bounds.Width, bounds.Height));
            GraphicsPath path = new GraphicsPath();
            // A zero or negative size, or a radius of zero, yields an empty path, so filling or
            // drawing it paints nothing.
            if (diameter <= 0) return path;

            // The arcs run clockwise from the top-left corner. GraphicsPath joins consecutive arcs
            // with straight edges, and CloseFigure adds the last edge on the left side.
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top,
                diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter,
                diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter,
                diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }

    internal sealed class BorderedPanel : Panel
    {
        protected override void OnPaintBackground(PaintEventArgs args)
        {
            if (Width < 2 || Height < 2) return;
            // Clearing to the parent's colour first makes the area outside the rounded corners
            // match the parent. This needs a non-null Parent.
            args.Graphics.Clear(Parent.BackColor);
            args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Width - 1 and Height - 1 keep the one-pixel border pen inside the client area.
            // Without this the right and bottom edges would be clipped.
            using (GraphicsPath path = Theme.Rounded(
                new Rectangle(0, 0, Width - 1, Height - 1), 5))
            using (SolidBrush fill = new SolidBrush(BackColor))
            using (Pen border = new Pen(Theme.Line))
            {
                args.Graphics.FillPath(fill, path);
                args.Graphics.DrawPath(border, path);
            }
            // The smoothing mode is reset because the same Graphics is then used by the panel's
            // OnPaint.
            args.Graphics.SmoothingMode = SmoothingMode.Default;
        }
    }

    internal sealed class ActionButton : Button
    {
        private readonly bool soft;
        /// <summary>
        /// Set by the mouse enter and leave handlers. Each change calls Invalidate so OnPaint
        /// redraws with the new top colour.
        /// </summary>
        private bool hovered;

        public ActionButton(bool soft)
        {
            this.soft = soft;
            // UserPaint hands all drawing to OnPaint. The other two styles paint into one buffered
            // pass, which avoids flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnMouseEnter(EventArgs args)
        {
            base.OnMouseEnter(args);
            hovered = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs args)
        {
            base.OnMouseLeave(args);
            hovered = false;
            Invalidate();
        }

        /// <summary>
        /// Changes in focus trigger a repaint so the focus rectangle appears or disappears.
        /// </summary>
        protected override void OnGotFocus(EventArgs args)
        {
            base.OnGotFocus(args);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs args)
        {
            base.OnLostFocus(args);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs args)
        {
            if (Width < 2 || Height < 2) return;
            // The soft variant uses lighter yellows. When the button is disabled, top and bottom
            // are both Surface, so the gradient is flat.
            Color bottom = Enabled
                ? (soft ? Color.FromArgb(255, 218, 106) : Theme.Accent)
                : Theme.Surface;
            Color top = Enabled
                ? (soft ? Color.FromArgb(255, 232, 152) : Color.FromArgb(255, 226, 122))
                : Theme.Surface;
            // Hovering lightens the top colour by 20 percent.
            if (Enabled && hovered)
                top = ControlPaint.Light(top, 0.2F);

            args.Graphics.Clear(Parent.BackColor);
            args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = Theme.Rounded(
                new Rectangle(0, 0, Width - 1, Height - 1), 4))
            using (LinearGradientBrush fill = new LinearGradientBrush(
                ClientRectangle, top, bottom, LinearGradientMode.Vertical))
            using (Pen border = new Pen(Enabled
                ? Color.FromArgb(194, 143, 23) : Theme.Line))
            {
                args.Graphics.FillPath(fill, path);
                args.Graphics.DrawPath(border, path);
            }
            // The text is inset by 6 pixels horizontally and 3 pixels vertically, stays on one
            // line and ends with an ellipsis when it does not fit.
            TextRenderer.DrawText(
                args.Graphics, Text, Font, Rectangle.Inflate(ClientRectangle, -6, -3),
                Enabled ? Theme.Ink : Theme.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.EndEllipsis);
            // The focus rectangle appears only when the button has focus and the form is showing
            // keyboard cues.
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(
                    args.Graphics,
                    Rectangle.Inflate(ClientRectangle, -3, -3));
        }
    }

    internal static class UltraViewerSetup
    {
        private const string Payload = "ULTRAVIEWER.SETUP";
        private const string Sha256 =
            "020AAC79A14717E316A593155CA778DD3E253B888BF62633B174838D35DF7F41";
        private const string OfficialDownload =
            "https://www.ultraviewer.net/en/UltraViewer_setup_6.6_en.exe";

        /// <summary>
        /// The button stays disabled until the work ends, which blocks repeated clicks.
        /// OpenInstaller runs on the thread pool, and the code after the await resumes on the UI
        /// context. The IsDisposed checks skip feedback if the control was destroyed while the
        /// installer was still running.
        /// </summary>
        public static void Bind(
            Button button, Action<string, Color> feedback)
        {
            button.Click += async delegate
            {
                button.Enabled = false;
                feedback("Abrindo o instalador do UltraViewer…", Theme.Muted);
                try
                {
                    string result = await System.Threading.Tasks.Task.Run(
                        delegate { return OpenInstaller(); });
                    if (!button.IsDisposed) feedback(result, Theme.Muted);
                }
                catch (System.ComponentModel.Win32Exception error)
                {
                    // Native error 1223 is reported as a cancellation, for example when the
                    // elevation prompt is declined. Any other Win32 failure is reported as a
                    // failure to open the installer.
                    if (!button.IsDisposed)
                        feedback(error.NativeErrorCode == 1223
                            ? "Instalação do UltraViewer cancelada."
                            : "O instalador do UltraViewer não pôde ser aberto.",
                            Theme.Amber);
                }
                catch (Exception)
                {
                    if (!button.IsDisposed)
                        feedback("Não foi possível iniciar a instalação do UltraViewer.",
                            Theme.Amber);
                }
                finally
                {
                    if (!button.IsDisposed) button.Enabled = true;
                }
            };
        }

        /// <summary>
        /// Runs on a worker thread and returns the status message to show. It blocks until the
        /// installer exits.
        /// </summary>
        private static string OpenInstaller()
        {
            using (Stream resource = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(Payload))
            {
                if (resource == null)
                {
                    System.Diagnostics.ProcessStartInfo browser =
                        new System.Diagnostics.ProcessStartInfo(OfficialDownload);
                    browser.UseShellExecute = true;
                    // The using only releases the process handle at once. It is not waited on, and
                    // a null result from Start is allowed by using.
                    using (System.Diagnostics.Process.Start(browser))
                    { }
                    return "O download oficial do UltraViewer foi aberto no navegador.";
                }

                // A GUID-named folder gives every run its own location under local application
                // data. FileMode.CreateNew then refuses to overwrite an existing file.
                string directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ALMERIO", "UltraViewer-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, "UltraViewer_setup.exe");
                try
                {
                    using (FileStream output = new FileStream(
                        path, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None))
                        resource.CopyTo(output);

                    System.Diagnostics.Process installer;
                    // The file is reopened with FileShare.Read and held open while it is hashed
                    // and started, so no other handle can open it for writing in that window.
                    using (FileStream input = new FileStream(
                        path, FileMode.Open,
                        FileAccess.Read, FileShare.Read))
                    using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                    {
                        // The hex digest is uppercase with the dashes removed, which matches the
                        // form of the stored constant for an ordinal comparison.
                        string digest = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
                        if (!string.Equals(digest, Sha256, StringComparison.Ordinal))
                            throw new InvalidDataException();

                        // The runas verb asks for elevation, and the working directory is the
                        // per-run folder.
                        installer = System.Diagnostics.Process.Start(
                            new System.Diagnostics.ProcessStartInfo(path)
                            {
                                UseShellExecute = true,
                                Verb = "runas",
                                WorkingDirectory = directory
                            });
                    }

                    // Process.Start can return null when shell execution starts no new process.
                    if (installer == null)
                        throw new InvalidOperationException();
                    using (installer)
                    {
                        installer.WaitForExit();
                        // Only exit code 0 is reported as a completed installation.
                        return installer.ExitCode == 0
                            ? "Instalação do UltraViewer concluída."
                            : "O instalador do UltraViewer foi encerrado sem concluir a instalação.";
                    }
                }
                finally
                {
                    try
                    {
                        // File.Delete does not throw when the file is missing, for example after a
                        // failed copy. Directory.Delete removes only an empty folder. IO and
                        // permission errors are ignored, which can leave the folder in place.
                        File.Delete(path);
                        Directory.Delete(directory);
                    }
                    catch (IOException)
                    { }
                    catch (UnauthorizedAccessException)
                    { }
                }
            }
        }
    }
}
