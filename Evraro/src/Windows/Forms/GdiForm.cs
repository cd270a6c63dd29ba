using System.Drawing;
using System.Windows.Forms;

namespace Evraro.Windows.Forms
{
    /// <summary>
    /// 自绘窗体
    /// </summary>
    public class GdiForm : Form
    {
        /// <summary>
        /// Paints through OnDraw and repaints the whole window when it is resized.
        /// </summary>
        public GdiForm()
        {
            SetStyle(ControlStyles.ResizeRedraw, true);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            OnDraw(e.Graphics);
        }
        /// <summary>
        /// 绘制窗体
        /// </summary>
        protected virtual void OnDraw(Graphics g)
        {

        }
    }
}
