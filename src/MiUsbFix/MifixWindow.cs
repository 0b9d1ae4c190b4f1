using System.Drawing;
using System.Windows.Forms;
using GarroTra;

namespace MiUsbFix {
    internal class MifixWindow : Form {
        /// <summary>
        /// A fixed border and no maximize box keep every window at exactly the client size it is
        /// given.
        /// </summary>
        public MifixWindow(string title, Size clientSize) {
            Text = title;
            ClientSize = clientSize;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Canvas;
            Icon = Theme.AppIcon;
        }
    }
}
