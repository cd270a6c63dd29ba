/*
 * Base for borderless windows that the user moves or resizes by pressing the left mouse button on
 * them. A left press hands control to the system's own move or resize loop through WM_SYSCOMMAND:
 * if the internal wmsz field holds a resize code set by a derived class, the window is resized;
 * otherwise, with UseMove on, it is moved. Virtual hooks run before and after that loop.
 * WindowState is re-declared so that maximizing stays inside the primary screen's working area and
 * raises WindowStateChanged.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Evraro.Windows.Forms
{
    /// <summary>
    /// 窗体
    /// </summary>
    public class Form : System.Windows.Forms.Form
    {

        #region 用户操作
        /// <summary>
        /// 释放鼠标捕获
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        /// <summary>
        /// 发送消息
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SendMessage(IntPtr hwnd, int wMsg, int wParam, int lParam);

        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_MOVE = 0xF012;
        private const int HTCAPTION = 0x0002;
        private const int HTCLIENT = 1;
        Point mouseDownPoint;
        #endregion

        #region 窗体基础
        /// <summary>
        /// Hides the base property, so these rules apply only when the state is set through this
        /// type; assigning the current value returns at once and raises no event.
        /// </summary>
        public new FormWindowState WindowState
        {
            get
            {
                return base.WindowState;
            }
            set
            {
                if (base.WindowState == value)
                    return;
                // Maximizing first sets MaximizedBounds to the primary screen's working area, so a
                // window without a border does not cover the taskbar.
                if (value == FormWindowState.Maximized)
                    MaximizedBounds = Screen.PrimaryScreen.WorkingArea;
                base.WindowState = value;
                OnWindowStateChanged();
            }
        }
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new FormBorderStyle FormBorderStyle { get; set; }
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new bool MinimizeBox { get; set; }
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new bool MaximizeBox { get; set; }
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new bool ShowIcon { get; set; }
        /// <summary>
        /// 开启移动窗体
        /// </summary>
        [Category("行为"), Description("是否启用移动窗体")]
        public bool UseMove { get; set; }
        /// <summary>
        /// 桌面中不能移动到的区域
        /// </summary>
        [Category("行为"), Description("桌面中不能移动到的区域")]
        public Padding ScreePadding { get; set; }
        #endregion
        /// <summary>
        /// Resize code for the next left press; 0 means none, and the press moves the window
        /// instead. A derived class sets it while the pointer is over an edge.
        /// </summary>
        internal int wmsz = 0;
        /// <summary>
        /// 窗体基础构造函数
        /// </summary>
        public Form()
        {
            base.MinimizeBox = false;
            base.MaximizeBox = false;
            base.ShowIcon = false;
            base.FormBorderStyle = FormBorderStyle.None;
            this.ResumeLayout(false);
            UseMove = true;
            ScreePadding = new Padding(-1);
        }
        protected override CreateParams CreateParams
        {
            get
            {
                // The style bit is added when the window is created, whatever the base MinimizeBox
                // value, which the constructor sets to false.
                CreateParams cp = base.CreateParams;
                cp.Style |= 0x000020000;//WS_MINIMIZEBOX 
                return cp;
            }
        }

        /// <summary>
        /// 鼠标按下时,进行窗体移动
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                // The resize branch ignores UseMove, so a window that cannot be dragged can still
                // be resized.
                if (wmsz > 0)
                {
                    OnBeginChangeFormSize();
                    // Mouse capture is released first so that the system loop, not this form,
                    // receives the following mouse input; SendMessage returns only when that loop
                    // ends, which is why the Begin and Over hooks bracket the whole drag.
                    ReleaseCapture();
                    SendMessage(this.Handle, WM_SYSCOMMAND, wmsz, 0);
                    OnOverChangeFormSize();
                }
                else
                {
                    if (UseMove && mouseDownPoint != e.Location)
                    {
                        OnBeginMoveForm();
                        ReleaseCapture();
                        SendMessage(Handle, WM_SYSCOMMAND, SC_MOVE + HTCAPTION, 0);
                        OnOverMoveForm();
                        mouseDownPoint = e.Location;
                    }
                }
            }
        }

        protected virtual void OnBeginChangeFormSize()
        {

        }
        protected virtual void OnOverChangeFormSize()
        {

        }
        /// <summary>
        /// 当移动窗体开始时
        /// </summary>
        protected virtual void OnBeginMoveForm()
        {

        }
        /// <summary>
        /// 当移动窗体完成时
        /// </summary>
        protected virtual void OnOverMoveForm()
        {

        }

        /// <summary>
        /// Raised by OnWindowStateChanged, which the WindowState setter calls only after an actual
        /// change of state.
        /// </summary>
        public event EventHandler WindowStateChanged;
        /// <summary>
        /// 当窗体状态(最大化,最小化,还原)发生变化时
        /// </summary>
        protected virtual void OnWindowStateChanged()
        {
            if (WindowStateChanged == null)
                return;
            WindowStateChanged(this, new EventArgs());
        }
    }
}
