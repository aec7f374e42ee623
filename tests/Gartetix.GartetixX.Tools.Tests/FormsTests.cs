/*
 * Tests the Windows Forms helpers DpiTools, ControlHelper and TestTools on real forms that are
 * shown on screen. The "Windows Forms" collection runs these tests one at a time. Each form is
 * disposed at the end of its using block.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Gartetix.GartetixX.Tools.Tests
{
    [Collection("Windows Forms")]
    public class FormsTests
    {
        [Fact]
        public void DpiTools_ScalesByTheOpenFormsDpiAndShrinksOversizedForm()
        {
            using (var form = new Form())
            {
                // The form is shown first so it has a handle, and graphics read from it give the
                // screen DPI that DpiScaling must match.
                form.Show();
                float factor;
                using (var graphics = form.CreateGraphics())
                    factor = graphics.DpiX / 96;

                Assert.Equal(factor, DpiTools.DpiScaling);
                // At 120 DPI, for example, factor is 1.25, so 150 by 15 becomes 188 by 19 after
                // Math.Round.
                Assert.Equal(new Size((int)Math.Round(150 * factor), (int)Math.Round(15 * factor)), DpiTools.DpiS(new Size(150, 15)));
                Assert.Equal(new RectangleF(10 * factor, 20 * factor, 30 * factor, 40 * factor), DpiTools.DpiS(new RectangleF(10, 20, 30, 40)));
                // 10 mm at 300 dpi is 10 / 25.4 * 300, about 118.1 pixels, and the result is the
                // whole 118.
                Assert.Equal(118, DpiTools.ConvertMillimeterToPixel(10, 300));
                Assert.Equal(1, DpiTools.ConvertTemplatePixelToCentimeter(150));

                Rectangle workingArea = Screen.FromControl(form).WorkingArea;
                form.Size = new Size(workingArea.Width + 200, 100);
                DpiTools.ResizeToScreenMaxIfNeeded(form);
                // A form wider than the working area is narrowed to the working area width minus
                // 10. The height of 100 fits, so it is left alone.
                Assert.Equal(new Size(workingArea.Width - 10, 100), form.Size);
            }
        }

        [Fact]
        public void ControlHelper_SuspendsAndResumesRedrawOfLiveControlsOnly()
        {
            using (var form = new Form())
            {
                var withoutHandle = new Button();
                // A control without a handle is skipped, and SuspendRedraw does not create a
                // handle for it.
                ControlHelper.SuspendRedraw(withoutHandle);
                Assert.False(withoutHandle.IsHandleCreated);

                form.Show();
                ControlHelper.SuspendRedraw(form);
                ControlHelper.ResumeRedraw(form);
                form.Refresh();
                Assert.True(form.Visible);
            }
        }

        [Fact]
        public void TestUiControls_ReportsControlsCreatedOnAnotherThread()
        {
            using (var form = new Form { Name = "MainForm" })
            {
                Button foreign = null;
                // The button's handle is created on the other thread, so that thread owns it even
                // after it is added to the panel.
                var thread = new Thread(() => { foreign = new Button { Name = "ForeignButton" }; foreign.CreateControl(); });
                thread.Start();
                thread.Join();
                var panel = new Panel { Name = "Panel" };
                panel.Controls.Add(new Button { Name = "OwnButton" });
                form.Controls.Add(panel);
                form.Show();
                panel.Controls.Add(foreign);

                var output = new StringWriter();
                TextWriter console = Console.Out;
                Console.SetOut(output);
                try
                {
                    // TestUiControls writes to the console, so output is taken from the swapped
                    // writer, and the finally block puts the real console back.
                    TestTools.TestUiControls();
                }
                finally
                {
                    Console.SetOut(console);
                }

                // Only the foreign button is reported, named together with its form even though it
                // sits inside the panel.
                Assert.Equal("Different thread: MainForm -> ForeignButton" + Environment.NewLine, output.ToString());
            }
        }
    }
}
