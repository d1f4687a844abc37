/*
 * Tests the Thresholder panel alone, at 200x100 against the 320x240 test frames. Polygons are held
 * in panel pixels and scaled by 1.6 across and 2.4 down onto the frame, while fences and markers
 * are held in thousandths. Private mouse handlers are invoked by reflection, so shapes are drawn
 * without a window.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using DA;
using Xunit;
using static sdai_wrap.Tests.Frames;

namespace sdai_wrap.Tests
{
    /// <summary>
    /// The shape editing panel on its own: shapes are kept in panel pixels and scaled onto frames.
    /// </summary>
    public class ThresholderTests
    {
        static Thresholder Panel()
        {
            return new Thresholder { Size = new Size(200, 100) };
        }

        /// <summary>A mouse event at panel point (x, y), as the panel gets it from the window.</summary>
        static void Mouse(Thresholder panel, string handler, int x, int y)
        {
            // Finds a non-public handler such as OnMouseUp by name and calls it with a single left
            // click at (x, y).
            typeof(Thresholder).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(panel, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        [Fact]
        public void AnEmptyPolygonCoversTheWholePanel()
        {
            Thresholder panel = Panel();
            panel.Polygon = "";
            // An empty polygon becomes the four panel corners, so the mask covers everything.
            Assert.Equal("0,0;200,0;200,100;0,100;", panel.Polygon);
        }

        [Fact]
        public void ApplyMaskWhitesOutTheFrameOutsideThePolygon()
        {
            Thresholder panel = Panel();
            panel.Polygon = "0,0;100,0;100,100;0,100;";
            Bitmap frame = Frame();
            panel.ApplyMask(frame);
            // Inside stays black and outside turns white. Panel x 100 maps to frame x 160, so x 40
            // is inside and x 280 outside.
            Assert.Equal(Color.Black.ToArgb(), frame.GetPixel(40, 120).ToArgb());
            Assert.Equal(Color.White.ToArgb(), frame.GetPixel(280, 120).ToArgb());
        }

        [Fact]
        public void APolygonDrawnBeforeAnyFrameIsClosedByADoubleClickAndMasksTheFirstFrame()
        {
            Thresholder panel = Panel();
            panel.DrawMask = true;
            Mouse(panel, "OnMouseUp", 0, 0);
            Mouse(panel, "OnMouseUp", 100, 0);
            Mouse(panel, "OnMouseUp", 100, 100);
            // The three clicks add points. The double click closes the polygon without adding its
            // own point, so three points remain.
            Mouse(panel, "OnMouseDoubleClick", 0, 100);
            Assert.Equal("0,0;100,0;100,100;", panel.Polygon);
            Bitmap frame = Frame();
            panel.ApplyMask(frame);
            // A triangle above the diagonal. Frame (140, 40) is panel (87.5, 16.7), inside, and
            // (20, 200) is panel (12.5, 83.3), outside.
            Assert.Equal(Color.Black.ToArgb(), frame.GetPixel(140, 40).ToArgb());
            Assert.Equal(Color.White.ToArgb(), frame.GetPixel(20, 200).ToArgb());
        }

        [Fact]
        public void FencesAndMarkersInThousandthsAreDrawnScaledOntoTheFrame()
        {
            Thresholder panel = Panel();
            panel.FencesList = "250,500;750,500;";
            Assert.Equal("250,500;750,500;", panel.FencesList);
            Bitmap frame = Frame();
            panel.DrawFences(ref frame);
            // Across, 250 to 750 thousandths of 320 is 80 to 240, and down, 500 of 240 is 120, so
            // (160, 120) lies on the fence. (40, 120) is past its end and (160, 60) above it.
            Assert.NotEqual(Color.Black.ToArgb(), frame.GetPixel(160, 120).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), frame.GetPixel(40, 120).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), frame.GetPixel(160, 60).ToArgb());

            // The bottom-right corner clicked first: the rectangle still lies between the corners.
            panel.MarkersList = "750,750;250,250;";
            frame = Frame();
            panel.DrawMarkers(ref frame);
            // The corners give x 80 to 240 and y 60 to 180. (80, 120) and (160, 60) lie on the
            // edges, and (160, 120) in the unfilled middle.
            Assert.NotEqual(Color.Black.ToArgb(), frame.GetPixel(80, 120).ToArgb());
            Assert.NotEqual(Color.Black.ToArgb(), frame.GetPixel(160, 60).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), frame.GetPixel(160, 120).ToArgb());
        }

        [Fact]
        public void PaintingWithTheCursorOnAFenceEndKeepsTheFencesPaired()
        {
            Thresholder panel = Panel();
            panel.FencesList = "250,500;750,500;250,800;750,800;";
            panel.LastFrame = Frame();
            panel.DrawFence = true;
            Mouse(panel, "OnMouseMove", 150, 50);
            // Painting with the cursor on a fence end must not add or move any fence point.
            panel.DrawToBitmap(new Bitmap(200, 100), new Rectangle(0, 0, 200, 100));
            Assert.Equal("250,500;750,500;250,800;750,800;", panel.FencesList);
        }

        [Fact]
        public void MarkersAreSetOnlyWithTwoWholeRectangles()
        {
            Thresholder panel = Panel();
            panel.MarkersList = "100,100;300,300;";
            // Two points make one rectangle, and markers need two rectangles.
            Assert.False(panel.MarkersAreSet);
            panel.MarkersList = "100,100;300,300;500,500;700,700;";
            Assert.True(panel.MarkersAreSet);
            Assert.Equal("100,100;300,300;500,500;700,700;", panel.MarkersList);
            panel.MarkersList = "";
            Assert.False(panel.MarkersAreSet);
        }
    }
}
