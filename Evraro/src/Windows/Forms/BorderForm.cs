/*
 * Draws a shadow frame around a separate content window and lets the user resize that window by
 * dragging the frame's edges. The frame's Padding is the shadow width on each side: OnSizeChanged
 * turns it into four edge strips, OnMouseMove hit-tests the pointer against those strips to pick a
 * cursor and a resize code in wmsz, and the inherited mouse-down handling passes that code to the
 * system resize loop. Bounds flow both ways: SyncToMe wraps the frame around the content window,
 * and SyncToChild, run from OnSizeChanged, fits the content window back inside the frame. The
 * isChangeFormSize flag, set for the length of a drag resize, stops SyncToMe from feeding those
 * changes back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace Evraro.Windows.Forms
{
    /// <summary>
    /// 边框窗体
    /// </summary>
    public class BorderForm : GdiForm
    {
        /// <summary>
        /// 阴影透明度
        /// </summary>
        public int Alpha { get; set; }
        /// <summary>
        /// Colour of the 3-pixel line OnDraw strokes along the inner edge of the shadow; while it
        /// is Color.Empty no line is drawn.
        /// </summary>
        public Color BorderColor { get; set; }
        /// <summary>
        /// 窗体大小修改格式
        /// </summary>
        [Category("行为"), Description("窗体大小改变方式")]
        public virtual SizeChangedMode SizeChangedMode { get; set; }
        /// <summary>
        /// Edge strips keyed "Top", "Bottom", "Left" and "Right", in this form's client coordinates
        /// and rebuilt on every size change; a point lying in two strips is a corner.
        /// </summary>
        private Dictionary<string, Rectangle> BoundRects;
        /// <summary>
        /// Content window this frame surrounds; the frame reads its window state, bounds, TopMost,
        /// minimum size and text, and writes its location and size.
        /// </summary>
        private Form ChildForm;
        private IContainer components = null;

        /// <summary>
        /// 构造边框窗体
        /// </summary>
        public BorderForm(Form form)
        {
            // Shadow opacity passed to Color.FromArgb for the inner edge of the shadow, so it must
            // stay within 0 to 255; the outer edge is always fully transparent.
            Alpha = 100;
            SizeChangedMode = SizeChangedMode.All;
            // Dragging this frame does not move it; pressing on an edge strip resizes it instead,
            // and the content window follows through SyncToChild.
            UseMove = false;
            ChildForm = form;
            BoundRects = new Dictionary<string, Rectangle>();
            // InitializeComponent sets Padding to zero, which leaves the edge strips and the
            // shadow empty until a caller assigns a Padding.
            InitializeComponent();
        }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            TopMost = ChildForm.TopMost;
            // The frame's minimum is the content window's minimum plus the shadow on both sides,
            // e.g. a 200x100 minimum with Padding 10 on every side gives 220x120, so a drag cannot
            // shrink the content below its own limit.
            MinimumSize = new Size(ChildForm.MinimumSize.Width + Padding.Horizontal, ChildForm.MinimumSize.Height + Padding.Vertical);
            Text = ChildForm.Text;
        }
        /// <summary>
        /// Resize codes that Form.OnMouseDown sends as the wParam of WM_SYSCOMMAND when wmsz is
        /// non-zero; OnMouseMove picks one of them per edge or corner.
        /// </summary>
        const int WMSZ_LEFT = 61441;
        const int WMSZ_RIGHT = 61442;
        const int WMSZ_TOP = 61443;
        const int WMSZ_TOPLEFT = 61444;
        const int WMSZ_TOPRIGHT = 61445;
        const int WMSZ_BOTTOM = 61446;
        const int WMSZ_BOTTOMLEFT = 61447;
        const int WMSZ_BOTTOMRIGHT = 61448;

        /// <summary>
        /// Wraps the frame around the content window with the offsets SyncToChild undoes: a content
        /// window at (100,100) sized 400x300 with Padding 10 on every side gives frame bounds
        /// (90,90) sized 419x319, and SyncToChild maps that back to (100,100) and 400x300.
        /// </summary>
        public void SyncToMe()
        {
            // Does nothing before the handle exists or while the frame itself is being
            // drag-resized, because then the frame is the source of the change and writing Bounds
            // here would fight the resize.
            if (!IsHandleCreated) return;
            if (isChangeFormSize) return;
            // The frame shows only while the content window is in the normal state; when it is
            // minimized or maximized the frame hides and its Bounds are left as they were.
            Visible = ChildForm.WindowState == FormWindowState.Normal;
            switch (ChildForm.WindowState)
            {
                case FormWindowState.Normal:
                    Bounds = new Rectangle(ChildForm.Left - Padding.Left, ChildForm.Top - Padding.Top, ChildForm.Width + Padding.Horizontal - 1, ChildForm.Height + Padding.Vertical - 1);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// 当主体窗口信息发生变化时,同步到边框窗体
        /// </summary>
        private void SyncToChild()
        {
            // A hidden frame leaves the content window alone, so a size change while the content
            // is minimized or maximized does not move it.
            if (!Visible) return;
            ChildForm.Location = new Point(Left + Padding.Left, Top + Padding.Top);
            ChildForm.Size = new Size(Width - Padding.Horizontal + 1, Height - Padding.Vertical + 1);
        }
        /// <summary>
        /// True from just before the system resize loop starts until it returns; Form.OnMouseDown
        /// brackets that loop with the two overrides below.
        /// </summary>
        bool isChangeFormSize = false;
        protected override void OnBeginChangeFormSize()
        {
            isChangeFormSize = true;
        }
        protected override void OnOverChangeFormSize()
        {
            isChangeFormSize = false;
        }
        /// <summary>
        /// 当自身窗体信息发生变化时
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Each strip spans the full length of its side, so every corner lies in two strips at
            // once; a side with Padding 0 gets a zero-size strip that never contains a point.
            BoundRects["Top"] = new Rectangle(0, 0, Width, Padding.Top);
            BoundRects["Bottom"] = new Rectangle(0, Height - Padding.Bottom, Width, Padding.Bottom);
            BoundRects["Left"] = new Rectangle(0, 0, Padding.Left, Height);
            BoundRects["Right"] = new Rectangle(Width - Padding.Right, 0, Padding.Right, Height);
            // Resizing the frame, including during a drag, resizes the content window to match.
            SyncToChild();
            Bounds = new Rectangle(Location, Size);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Only hovering updates the cursor and resize code; while a button is held, the choice
            // made before the press stays in force.
            if (e.Button != MouseButtons.None) return;
            // No resize code is kept from an earlier hover; a strip the mode allows sets one below.
            wmsz = 0;
            if (WindowState == FormWindowState.Maximized) return;
            if (SizeChangedMode == SizeChangedMode.None) return;
            // The cursor resets to the default first and stays that way when the pointer is over
            // no strip, or over a strip the current mode does not allow.
            Cursor = Cursors.Default;
            // Dictionary order is not fixed, but each branch tests the crossing strip the same
            // way, so a corner gets the same result whichever of its two strips is found first;
            // e.g. with Padding 10 on a 300x300 frame, (5,5) lies in Top and Left and yields
            // top-left from either branch.
            foreach (var kv in BoundRects)
            {
                if (kv.Value.Contains(e.Location))
                {
                    switch (kv.Key)
                    {
                        #region Top
                        case "Top":
                            if (SizeChangedMode == SizeChangedMode.All)
                            {
                                if (BoundRects["Left"].Contains(e.Location))
                                {
                                    Cursor = Cursors.SizeNWSE;
                                    wmsz = WMSZ_TOPLEFT;
                                }
                                else if (BoundRects["Right"].Contains(e.Location))
                                {
                                    Cursor = Cursors.SizeNESW;
                                    wmsz = WMSZ_TOPRIGHT;
                                }
                                else
                                {
                                    Cursor = Cursors.SizeNS;
                                    wmsz = WMSZ_TOP;
                                }
                            }
                            else if (SizeChangedMode == SizeChangedMode.TopDown)
                            {
                                // In TopDown mode a corner acts as the plain top or bottom edge,
                                // and the Left and Right branches set nothing.
                                Cursor = Cursors.SizeNS;
                                wmsz = WMSZ_TOP;
                            }
                            break;
                        #endregion
                        #region Bottom
                        case "Bottom":
                            if (SizeChangedMode == SizeChangedMode.All)
                            {
                                if (BoundRects["Left"].Contains(e.Location))
                                {
                                    Cursor = Cursors.SizeNESW;
                                    wmsz = WMSZ_BOTTOMLEFT;
                                }
                                else if (BoundRects["Right"].Contains(e.Location))
                                {
                                    Cursor = Cursors.SizeNWSE;
                                    wmsz = WMSZ_BOTTOMRIGHT;
                                }
                                else
                                {
                                    Cursor = Cursors.SizeNS;
                                    wmsz = WMSZ_BOTTOM;
                                }
                            }
                            else if (SizeChangedMode == SizeChangedMode.TopDown)
                            {
                                Cursor = Cursors.SizeNS;
                                wmsz = WMSZ_BOTTOM;
                            }
                            break;
                        #endregion
                        #region Left
                        case "Left":
                            if (SizeChangedMode == SizeChangedMode.All)
                            {
                                if (BoundRects["Top"].Contains(e.Location))
                                {
                                    Cursor = Cursors.SizeNWSE;
                                    wmsz = WMSZ_TOPLEFT;
                                }
                                else if (BoundRects["Bottom"].Contains(e.Location))
                                {
                                    Cursor = Cursors.SizeNESW;
                                    wmsz = WMSZ_BOTTOMLEFT;
                                }
                                else
                                {
                                    Cursor = Cursors.SizeWE;
                                    wmsz = WMSZ_LEFT;
                                }
                            }
                            else if (SizeChangedMode == SizeChangedMode.LeftRight)
                            {
                                Cursor = Cursors.SizeWE;
                                wmsz = WMSZ_LEFT;
                            }
                            break;
                        #endregion
                        #region Right
                        case "Right":
                            if (SizeChangedMode == SizeChangedMode.All)
                            {
                                if (BoundRects["Top"].Contains(e.Location))
                                {
                                    Cursor = Cursors.SizeNESW;
                                    wmsz = WMSZ_TOPRIGHT;
                                }
                                else if (BoundRects["Bottom"].Contains(e.Location))
                                {
                                    Cursor = Cursors.SizeNWSE;
                                    wmsz = WMSZ_BOTTOMRIGHT;
                                }
                                else
                                {
                                    Cursor = Cursors.SizeWE;
                                    wmsz = WMSZ_RIGHT;
                                }
                            }
                            else if (SizeChangedMode == SizeChangedMode.LeftRight)
                            {
                                Cursor = Cursors.SizeWE;
                                wmsz = WMSZ_RIGHT;
                            }
                            break;
                            #endregion
                    }
                    // Stops after the first strip containing the point, since corners are already
                    // handled inside that strip's branch.
                    return;
                }
            }
        }
        /// <summary>
        /// Paints the frame: an optional border line, a linear gradient along each side and a
        /// radial gradient in each corner, all in one dark grey fading from Alpha at the content
        /// edge to transparent at the window edge.
        /// </summary>
        protected override void OnDraw(Graphics g)
        {
            var baseColor = Color.FromArgb(64, 64, 64);

            if (BorderColor != Color.Empty)
            {
                using (Pen p = new Pen(BorderColor, 3))
                {
                    g.DrawRectangle(p, Padding.Left, Padding.Top, Bounds.Width - Padding.Horizontal, Bounds.Height - Padding.Vertical);
                    p.Dispose();
                }
            }
            #region Set Shadow
            // With r at 0 both gradient points share x, so the top fade runs straight down, from
            // transparent at the window edge to Alpha at the content edge.
            int r = 0;
            if (Padding.Top > 0)
            {
                using (var rb = new LinearGradientBrush(new Point(0, 0), new Point(r, Padding.Top), Color.FromArgb(0, baseColor), Color.FromArgb(Alpha, baseColor)))
                {
                    g.FillRectangle(rb, Padding.Left, 0, Bounds.Width - Padding.Horizontal - 1, Padding.Top);
                    rb.Dispose();
                }
            }
            if (Padding.Bottom > 0)
            {
                // The bottom and right gradients start at the far window edge and end Padding
                // pixels inside it, mirroring the top and left ones.
                using (var rb = new LinearGradientBrush(new Point(Bounds.X, Bounds.Height), new Point(Bounds.X, Bounds.Height - Padding.Bottom), Color.FromArgb(0, baseColor), Color.FromArgb(Alpha, baseColor)))
                {
                    g.FillRectangle(rb, Padding.Left, Bounds.Height - Padding.Bottom + 1, Bounds.Width - Padding.Horizontal + 1, Padding.Bottom);
                    rb.Dispose();
                }
            }
            if (Padding.Left > 0)
            {
                using (var rb = new LinearGradientBrush(new Point(0, 0), new Point(Padding.Left, 0), Color.FromArgb(0, baseColor), Color.FromArgb(Alpha, baseColor)))
                {
                    g.FillRectangle(rb, 0, Padding.Top, Padding.Left, Bounds.Height - Padding.Vertical);
                    rb.Dispose();
                }
            }
            if (Padding.Right > 0)
            {
                using (var rb = new LinearGradientBrush(new Point(Bounds.Width, 0), new Point(Bounds.Width - Padding.Right, 0), Color.FromArgb(0, baseColor), Color.FromArgb(Alpha, baseColor)))
                {
                    g.FillRectangle(rb, Bounds.Width - Padding.Right + 1, Padding.Top, Padding.Right, Bounds.Height - Padding.Vertical + 1);
                    rb.Dispose();
                }
            }
            #endregion

            #region Set Padding
            // Each corner fills one quadrant of an ellipse whose radii are the two adjacent
            // Padding values and whose centre is the inner corner, so the shade is darkest at the
            // content corner, fades outward and meets the side gradients. A corner with either
            // Padding value at 0 has no area and is left out; the lower-right one takes one pixel
            // less from each, so it needs both above 1.
            if (Padding.Left > 0 && Padding.Top > 0)
            {
                using (var gp = new GraphicsPath())
                {
                    var rect = new Rectangle(0, 0, Padding.Left * 2, Padding.Top * 2);
                    gp.AddEllipse(rect);
                    using (var pgb = new PathGradientBrush(gp))
                    {
                        pgb.CenterColor = Color.FromArgb(Alpha, baseColor);
                        pgb.CenterPoint = new PointF(Padding.Left, Padding.Top);
                        pgb.SurroundColors = new Color[] { Color.Transparent };
                        // GDI+ measures angles clockwise from the positive x axis, so 180 to 270
                        // degrees is the upper-left quadrant; the other corners use 270, 90 and 0
                        // for upper-right, lower-left and lower-right.
                        g.FillPie(pgb, rect, 180, 90);
                        pgb.Dispose();
                    }
                    gp.Dispose();
                }
            }
            if (Padding.Right > 0 && Padding.Top > 0)
            {
                using (var gp = new GraphicsPath())
                {
                    var rect = new Rectangle(Bounds.Width - Padding.Right * 2 - 1, 0, Padding.Right * 2, Padding.Top * 2);
                    gp.AddEllipse(rect);
                    using (var pgb = new PathGradientBrush(gp))
                    {
                        pgb.CenterColor = Color.FromArgb(Alpha, baseColor);
                        pgb.CenterPoint = new PointF(Bounds.Width - Padding.Right - 1, Padding.Top);
                        pgb.SurroundColors = new Color[] { Color.Transparent };
                        g.FillPie(pgb, rect, 270, 90);
                        pgb.Dispose();
                    }
                    gp.Dispose();
                }
            }
            if (Padding.Left > 0 && Padding.Bottom > 0)
            {
                using (var gp = new GraphicsPath())
                {
                    var rect = new Rectangle(0, Bounds.Height - Padding.Bottom * 2, Padding.Left * 2, Padding.Bottom * 2);
                    gp.AddEllipse(rect);
                    using (var pgb = new PathGradientBrush(gp))
                    {
                        pgb.CenterColor = Color.FromArgb(Alpha, baseColor);
                        pgb.CenterPoint = new PointF(Padding.Left, Bounds.Height - Padding.Bottom - 1);
                        pgb.SurroundColors = new Color[] { Color.Transparent };
                        g.FillPie(pgb, rect, 90, 90);
                        pgb.Dispose();
                    }
                    gp.Dispose();
                }
            }
            if (Padding.Right > 1 && Padding.Bottom > 1)
            {
                using (var gp = new GraphicsPath())
                {
                    var rect = new Rectangle(Bounds.Width - (Padding.Right - 1) * 2, Bounds.Height - (Padding.Bottom - 1) * 2, (Padding.Right - 1) * 2, (Padding.Bottom - 1) * 2);
                    gp.AddEllipse(rect);
                    using (var pgb = new PathGradientBrush(gp))
                    {
                        pgb.CenterColor = Color.FromArgb(Alpha, baseColor);
                        pgb.CenterPoint = new PointF(Bounds.Width - Padding.Right, Bounds.Height - Padding.Bottom);
                        pgb.SurroundColors = new Color[] { Color.Transparent };
                        g.FillPie(pgb, rect, 0, 90);
                        pgb.Dispose();
                    }
                    gp.Dispose();
                }
            }
            #endregion
        }

        /// <summary>
        /// Disposes the designer component container, if one was created, before the base form
        /// releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BorderForm));
            this.SuspendLayout();
            // 
            // BorderForm
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(300, 300);

            this.Name = "BorderForm";
            this.Padding = new System.Windows.Forms.Padding(0);
            this.ShowInTaskbar = false;
            this.Text = "BorderForm";
            this.ResumeLayout(false);

        }

        #endregion
    }
}
