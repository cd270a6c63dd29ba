/*
 * Drives Evraro's Form and BorderForm through their protected mouse handlers, using subclasses
 * that record the move and resize hooks in Hooks. WindowStateChanged must fire only on a real
 * change, and maximizing uses the primary screen's working area. A left press runs the move hooks
 * unless UseMove is off. A BorderForm takes the content's TopMost, Text and a padded MinimumSize,
 * keeps the content inset by Padding and draws a shadow. Its edges pick the cursor that
 * SizeChangedMode allows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Evraro.Windows.Forms;
using Xunit;
using Form = Evraro.Windows.Forms.Form;

namespace Tests
{
    public class FormTests
    {
        class ProbeForm : Form
        {
            public string Hooks = "";
            public Rectangle Maximized { get { return MaximizedBounds; } }
            public void Press(int x, int y) { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
            protected override void OnBeginMoveForm() { Hooks += "BeginMove "; }
            protected override void OnOverMoveForm() { Hooks += "OverMove "; }
        }

        class ProbeBorder : BorderForm
        {
            public string Hooks = "";
            public ProbeBorder(Form content) : base(content) { }
            public void Hover(int x, int y) { OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, x, y, 0)); }
            public void Press(int x, int y) { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
            protected override void OnBeginMoveForm() { Hooks += "BeginMove "; }
            protected override void OnOverMoveForm() { Hooks += "OverMove "; }
            /// <summary>
            /// Base runs first so BorderForm's own resize handling still happens before the hook is
            /// recorded.
            /// </summary>
            protected override void OnBeginChangeFormSize() { base.OnBeginChangeFormSize(); Hooks += "BeginSize "; }
            protected override void OnOverChangeFormSize() { base.OnOverChangeFormSize(); Hooks += "OverSize "; }
        }

        [Fact]
        public void WindowStateAndMovePress()
        {
            using (var form = new ProbeForm())
            {
                int changes = 0;
                form.WindowStateChanged += (s, e) => changes++;
                form.Show();
                form.WindowState = FormWindowState.Normal; // the state it already has
                Assert.Equal(0, changes);
                form.WindowState = FormWindowState.Maximized;
                Assert.Equal(Screen.PrimaryScreen.WorkingArea, form.Maximized);
                Assert.Equal(1, changes);

                // One press runs both move hooks in order; with UseMove off the next press adds
                // nothing.
                form.Press(5, 5);
                Assert.Equal("BeginMove OverMove ", form.Hooks);
                form.UseMove = false;
                form.Press(6, 6);
                Assert.Equal("BeginMove OverMove ", form.Hooks);
            }
        }

        [Fact]
        public void BorderFormFramesItsContent()
        {
            using (var content = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(100, 100), Size = new Size(400, 300) })
            using (var border = new ProbeBorder(content) { Padding = new Padding(10), StartPosition = FormStartPosition.Manual })
            {
                content.TopMost = true;
                content.Text = "content";
                content.MinimumSize = new Size(200, 100);
                content.Show();
                border.Show();
                Helpers.WaitUntil(() => true);
                Assert.Equal(new Size(200, 100), content.MinimumSize);
                Assert.True(border.TopMost);
                Assert.Equal("content", border.Text);
                // The border's minimum is the content's 200 by 100 plus 10 of padding on each
                // side: 220 by 120. The content's own minimum is unchanged.
                Assert.Equal(new Size(220, 120), border.MinimumSize);

                border.SyncToMe();
                // The border sits Padding outside the content: 100 - 10 = 90 for both x and y. Its
                // size comes out at 419 by 319 around the 400 by 300 content.
                Assert.Equal(new Rectangle(90, 90, 419, 319), border.Bounds);
                border.Bounds = new Rectangle(50, 60, 519, 419);
                // Setting the border moves the content the other way: 50 + 10 = 60, 60 + 10 = 70,
                // and 519 by 419 gives 500 by 400.
                Assert.Equal(new Rectangle(60, 70, 500, 400), content.Bounds);

                using (var picture = new Bitmap(border.Width, border.Height))
                {
                    border.DrawToBitmap(picture, new Rectangle(Point.Empty, border.Size));
                    // Row 9, at the inner edge of the top padding, is darker than the outer row 0,
                    // so the shadow darkens toward the content.
                    Assert.True(picture.GetPixel(border.Width / 2, 9).GetBrightness() < picture.GetPixel(border.Width / 2, 0).GetBrightness());
                    border.Padding = new Padding(10, 0, 10, 0); // shadow on the left and right only
                    border.DrawToBitmap(picture, new Rectangle(Point.Empty, border.Size));
                    // With no top or bottom padding, the same darkening is checked across the left
                    // padding instead.
                    Assert.True(picture.GetPixel(9, border.Height / 2).GetBrightness() < picture.GetPixel(0, border.Height / 2).GetBrightness());
                    border.Padding = new Padding(1);
                    // A one-pixel padding is drawn only to show it does not throw.
                    border.DrawToBitmap(picture, new Rectangle(Point.Empty, border.Size));
                }
            }
        }

        [Fact]
        public void BorderEdgesPickCursorAndResize()
        {
            using (var content = new Form())
            using (var border = new ProbeBorder(content) { Padding = new Padding(10) })
            {
                border.Show();
                border.Size = new Size(300, 300);
                border.Hover(5, 5);
                // By default, (5,5) in the top-left corner of the 10 pixel padding gives the
                // diagonal cursor. TopDown limits it to the vertical one.
                Assert.Equal(Cursors.SizeNWSE, border.Cursor);
                border.SizeChangedMode = SizeChangedMode.TopDown;
                border.Hover(5, 5);
                Assert.Equal(Cursors.SizeNS, border.Cursor);
                border.Press(5, 5);
                Assert.Equal("BeginSize OverSize ", border.Hooks);
                border.Hover(5, 150);
                // At (5,150) the point is only on the left edge, so TopDown leaves the default
                // cursor and the press below runs no resize hooks.
                Assert.Equal(Cursors.Default, border.Cursor);
                border.Press(5, 150); // the left edge, which TopDown does not resize
                Assert.Equal("BeginSize OverSize ", border.Hooks);
            }
        }
    }
}
