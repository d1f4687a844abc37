using System.Drawing;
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

        [Fact]
        public void AnEmptyPolygonCoversTheWholePanel()
        {
            Thresholder panel = Panel();
            panel.Polygon = "";
            Assert.Equal("0,0;200,0;200,100;0,100;", panel.Polygon);
        }

        [Fact]
        public void ApplyMaskWhitesOutTheFrameOutsideThePolygon()
        {
            Thresholder panel = Panel();
            panel.Polygon = "0,0;100,0;100,100;0,100;";
            Bitmap frame = Frame();
            panel.ApplyMask(frame);
            Assert.Equal(Color.Black.ToArgb(), frame.GetPixel(40, 120).ToArgb());
            Assert.Equal(Color.White.ToArgb(), frame.GetPixel(280, 120).ToArgb());
        }

        [Fact]
        public void FencesInThousandthsAreDrawnScaledOntoTheFrame()
        {
            Thresholder panel = Panel();
            panel.FencesList = "250,500;750,500;";
            Assert.Equal("250,500;750,500;", panel.FencesList);
            Bitmap frame = Frame();
            panel.DrawFences(ref frame);
            Assert.NotEqual(Color.Black.ToArgb(), frame.GetPixel(160, 120).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), frame.GetPixel(40, 120).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), frame.GetPixel(160, 60).ToArgb());
        }

        [Fact]
        public void MarkersAreSetOnlyWithTwoWholeRectangles()
        {
            Thresholder panel = Panel();
            panel.MarkersList = "100,100;300,300;";
            Assert.False(panel.MarkersAreSet);
            panel.MarkersList = "100,100;300,300;500,500;700,700;";
            Assert.True(panel.MarkersAreSet);
            Assert.Equal("100,100;300,300;500,500;700,700;", panel.MarkersList);
            panel.MarkersList = "";
            Assert.False(panel.MarkersAreSet);
        }
    }
}
