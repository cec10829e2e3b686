// Stand-in for DevExpress.XtraEditors, which no registry serves: XtraMessageBox hands on to
// Windows Forms' MessageBox.
using System.Windows.Forms;

namespace DevExpress.XtraEditors
{
    public static class XtraMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons)
        {
            return MessageBox.Show(text, caption, buttons);
        }
    }
}
