/*
 * Shows the latest video frame in a WinForms panel. The user draws, in control pixel coordinates,
 * one mask polygon, line-segment fences and rectangle markers with the mouse. Mouse handlers
 * append points to three point lists and raise BoundsChanged. OnPaint stretches the stored frame
 * over the control and previews the shapes, briefly appending the cursor point so an unfinished
 * pair or polygon follows the mouse. The string properties turn those lists into 'x,y;' text and
 * back, with fences and markers rescaled to a 0..1000 grid. For frame processing, CreateMask
 * renders the polygon as a black interior on a white bitmap, ProcessFilter takes the per-byte
 * maximum of frame and mask so everything outside the polygon turns white, and the Draw methods
 * rescale the lists to frame pixels and burn the shapes into a frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;

namespace DA
{   
    /// <summary>
    /// All shape points are kept in control client coordinates, and every conversion divides by the
    /// current Width and Height, so resizing the control after shapes are drawn changes how they
    /// map to frame pixels and to the 0..1000 grid.
    /// </summary>
    public sealed class Thresholder : Panel
    {
           public Bitmap LastFrame
        {
            // Returns a clone, so the caller owns and must dispose the copy, and a later frame
            // replacement cannot invalidate it; returns null before any frame is set.
            get
            {
                // handle last frame initialization
                if (_lastFrame != null)
                    return (Bitmap)_lastFrame.Clone();
                else
                    return null;
            }

            set
            {
                // dispose last frame
                if (_lastFrame != null)
                    _lastFrame.Dispose();

                // The assigned bitmap is stored as is, not copied, so the caller must not dispose
                // it afterwards; assigning null disposes the previous frame and leaves none.
                _lastFrame = value;
            }
        }

           /// <summary>
           /// Chooses the on-screen banner in OnPaint: 1 shows the object-count banner, but only
           /// while Delay is not positive.
           /// </summary>
           public int MessageType
           {
               get { return _messageType; }
               set { _messageType = value; }
           }
        
           /// <summary>
           /// Serializes the mask polygon as 'x,y;' pairs in control pixels, e.g. vertices (10,20)
           /// and (30,40) give '10,20;30,40;'.
           /// </summary>
           public string Polygon
            {
                get
                {
                    // get resulting polygon
                    string region = "";

                    foreach (Point p in _polygon)
                    {
                        region = region + p.X + "," + p.Y + ";";
                    }

                    return region;
                }

                set
                {
                    // Non-numeric coordinates make Convert.ToInt32 throw after the list was
                    // cleared, leaving only the vertices parsed before the bad entry.
                    if (!string.IsNullOrEmpty(value))
                    {
                        _polygon.Clear();

                        // The trailing ';' yields an empty last entry, which splits into one part
                        // and is skipped by the length check below.
                        string[] regions = value.Split(';');
                        foreach (string r in regions)
                        {
                            string[] pos = r.Split(',');
                            if (pos.Length == 2)
                            {
                                Point p = new Point(Convert.ToInt32(pos[0]), Convert.ToInt32(pos[1]));
                                _polygon.Add(p);

                                // The polygon counts as closed as soon as one valid pair is read;
                                // a non-empty string with no valid pair leaves the list empty and
                                // the flag as it was.
                                _bPolygonIsSet = true;
                            }
                        }
                    }
                    else
                    {
                        // A null or empty value selects the whole control area as a closed
                        // rectangle, using the Width and Height at the time of assignment.
                        _polygon.Clear();
                        _polygon.Add(new Point(0, 0));
                        _polygon.Add(new Point(this.Width, 0));
                        _polygon.Add(new Point(this.Width, this.Height));
                        _polygon.Add(new Point(0, this.Height));
                        _bPolygonIsSet = true;
                    }
                }
            }
           
           /// <summary>
           /// Serializes fence points on a 0..1000 grid independent of control size; items 2k and
           /// 2k+1 form one segment.
           /// </summary>
           public string FencesList
           {
               get
               {
                   // get resulting fences
                   double scaleX = Convert.ToDouble(1000) / Convert.ToDouble(this.Width);
                   // Example: with Width 500, scaleX is 2, so a point at X 250 is written as 500;
                   // the int cast truncates any fraction.
                   double scaleY = Convert.ToDouble(1000) / Convert.ToDouble(this.Height);

                   string fences = "";

                   foreach (Point p in _fencesList)
                   {
                       fences = fences + (int)(p.X * scaleX) + "," + (int)(p.Y * scaleY) + ";";
                   }

                   return fences;
               }

               set
               {
                   if (!string.IsNullOrEmpty(value))
                   {
                       _fencesList.Clear();

                       // Inverse of the getter's scaling: grid X 500 on a 500-wide control maps
                       // back to 250, so a round trip can lose up to one pixel to truncation.
                       double scaleX = Convert.ToDouble(this.Width) / Convert.ToDouble(1000);
                       double scaleY = Convert.ToDouble(this.Height) / Convert.ToDouble(1000);

                       string[] fencesCoords = value.Split(';');
                       foreach (string pos_point in fencesCoords)
                       {
                           string[] pos = pos_point.Split(',');
                           if (pos.Length == 2)
                           {
                               Point p = new Point((int)(Convert.ToInt32(pos[0]) * scaleX), (int)(Convert.ToInt32(pos[1]) * scaleY));
                               _fencesList.Add(p);
                           }
                       }
                   }
                   else
                   {
                       // A null or empty value removes all fences.
                       _fencesList.Clear();
                   }
               }
           }

           /// <summary>
           /// Serializes marker points on the same 0..1000 grid; items 2k and 2k+1 are opposite
           /// corners of one rectangle.
           /// </summary>
           public string MarkersList
           {
               get
               {
                   // get resulting markers
                   double scaleX = Convert.ToDouble(1000) / Convert.ToDouble(this.Width);
                   double scaleY = Convert.ToDouble(1000) / Convert.ToDouble(this.Height);

                   string markers = "";

                   foreach (Point p in _markersList)
                   {
                       markers = markers + (int)(p.X * scaleX) + "," + (int)(p.Y * scaleY) + ";";
                   }

                   return markers;
               }

               set
               {
                   if (!string.IsNullOrEmpty(value))
                   {
                       _markersList.Clear();

                       double scaleX = Convert.ToDouble(this.Width) / Convert.ToDouble(1000);
                       double scaleY = Convert.ToDouble(this.Height) / Convert.ToDouble(1000);

                       string[] coords = value.Split(';');
                       foreach (string pos_point in coords)
                       {
                           string[] pos = pos_point.Split(',');
                           if (pos.Length == 2)
                           {
                               Point p = new Point((int)(Convert.ToInt32(pos[0]) * scaleX), (int)(Convert.ToInt32(pos[1]) * scaleY));
                               _markersList.Add(p);
                           }
                       }
                       // The flag becomes true only when exactly four points, two rectangles, are
                       // parsed; any other count leaves it as it was.
                       if (_markersList.Count == 4) _bMarkersAreSet = true;
                   }
                   else
                   {
                       _markersList.Clear();
                       // A null or empty value removes all markers and marks them as not set.
                       _bMarkersAreSet = false;
                   }
               }
           }


           /// <summary>
           /// Object limit shown in the 'Objects &gt;' banner when MessageType is 1.
           /// </summary>
           public int MaxObjets
           {
               get { return _maxObjects; }
               set { _maxObjects = value; }
           }

           /// <summary>
           /// Seconds shown in the 'Wait' banner; any positive value takes precedence over
           /// MessageType.
           /// </summary>
           public int Delay
           {
               get { return _delay; }
               set { _delay = value; }
           }

           public int Level
           {
               get { return _activityLevel; }
               set { _activityLevel = value; }
           }

           /// <summary>
           /// Puts the control in polygon drawing mode; mouse handlers test it before DrawMarker
           /// and DrawFence, so it wins when several are true.
           /// </summary>
           public bool DrawMask
           {
               get { return _bDrawMask; }
               set { _bDrawMask = value; }
           }
           public bool DrawMarker
           {
               get { return _bDrawMarker; }
               set { _bDrawMarker = value; }
           }
           public bool MarkersAreSet
           {
               get { return _bMarkersAreSet; }
               set { _bMarkersAreSet = value; }
           }
           public bool DrawFence
           {
               get { return _bDrawFence; }
               set { _bDrawFence = value; }
           }
           

           /// <summary>
           /// Mask polygon vertices in control coordinates; mouse-ups append vertices only while
           /// the polygon is open.
           /// </summary>
           private List<Point> _polygon = new List<Point>();
           /// <summary>
           /// Fence endpoints; an odd count means a segment whose second end is still being placed.
           /// </summary>
           private List<Point> _fencesList = new List<Point>();
           /// <summary>
           /// Marker corners; at most four are accepted by mouse input.
           /// </summary>
           private List<Point> _markersList = new List<Point>();
           /// <summary>
           /// Last cursor position, used only as a temporary preview point in OnPaint.
           /// </summary>
           private Point _current = Point.Empty;
           private Bitmap _lastFrame;
           /// <summary>
           /// False while the polygon is being drawn; true once it is closed by double-click or set
           /// through Polygon.
           /// </summary>
           private bool _bPolygonIsSet;
           private bool _bMarkersAreSet;
           private int _activityLevel;
           private int _maxObjects;
           private int _delay;
           private int _messageType; 
           private bool _bDrawMask;
           private bool _bDrawMarker;
           private bool _bDrawFence;
           
           #region    ==================================================     Mask Process

           /// <summary>
           /// Mask bitmap, created with the size and format of the first frame passed to CreateMask
           /// and reused afterwards; black bytes leave frame bytes unchanged in ProcessFilter and
           /// white bytes saturate them.
           /// </summary>
           private Bitmap m_mask;
           /// <summary>
           /// Lock data, valid only between LockBits and UnlockBits in ProcessFilter.
           /// </summary>
           private BitmapData bmData_img;
           private BitmapData bmData_mask;

           #endregion //  ==============================================     Mask Process


        #region     ==================================================     Algo Objects
        #region          -----------------     Mask

           public float m_maskPixRate;

           #endregion       -----------------     Mask
        #endregion  //  ==============================================     Algo Objects

        private System.ComponentModel.IContainer components;

        public Thresholder()
        {
            InitializeComponent();
            // Block WM_ERASEBKGND windows message to avoid background erasing and
            // expensive drawing process. This is possible because we paint all
            // pixels ourselves, so no need to erase the background before.
            //
            // + control pixels double buffering is enabled to aviod flickering while
            // main image stretching, because of control updates during mouse moves.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            // set some parameters
            this.Margin = new Padding(0, 0, 0, 0);
            this.Padding = new Padding(0, 0, 3, 3);

            // Affects only a BackgroundImage; frames are drawn explicitly in OnPaint.
            this.BackgroundImageLayout = ImageLayout.Stretch;
        }

           #region EVENT POINT
        /// <summary>
        /// In mask mode a double-click toggles between finishing the open polygon and starting a
        /// new one.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            // call base class first
            base.OnMouseDoubleClick(e);

            if (_bDrawMask)
            {
                if (!_bPolygonIsSet)
                {
                    _bPolygonIsSet = true;
                    // With no frame yet, the first frame's DrawMaskContour or ApplyMask builds the
                    // mask from the polygon.
                    if (this._lastFrame != null)
                        CreateMask(this._lastFrame, this._polygon.ToArray());
                }
                else
                {
                    // Starting over: the double-click point becomes the first vertex and the mask
                    // is cleared to black, so ProcessFilter leaves frames unchanged until the
                    // polygon is closed again.
                    this._polygon.Clear();
                    _bPolygonIsSet = false;
                    this._polygon.Add(new Point(e.X, e.Y));
                    SetEmptyMask();
                }
            }
        }

           protected override void OnMouseDown(MouseEventArgs e)
           {
               // call base class first
               base.OnMouseDown(e);
           }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // call base class first
            base.OnMouseUp(e);

            if (_bDrawMask)
            {
                // Vertices are added on button release; while the polygon is closed, clicks add
                // nothing but still raise BoundsChanged.
                if (!_bPolygonIsSet)
                {
                    this._polygon.Add(new Point(e.X, e.Y));
                }

                OnBoundsChanged();
            }
            else if (_bDrawMarker)
            {
                // Four points are two rectangles, the limit; further clicks show a message and
                // return before BoundsChanged is raised.
                if (_markersList.Count >= 4)
                {
                    MessageBox.Show("You can set only 2 markers");
                    return;
                }else
                {
                    _markersList.Add(new Point(e.X, e.Y));
                    if (_markersList.Count == 4)
                    {
                        _bMarkersAreSet = true;
                    }
                }

                OnBoundsChanged();
            }
            else if (_bDrawFence)
            {
                // Eight points make four fences; further clicks are refused the same way.
                if (_fencesList.Count >= 8)
                {
                    MessageBox.Show("You can set only 4 fences");
                    return;
                }
                else
                {
                    _fencesList.Add(new Point(e.X, e.Y));
                }

                OnBoundsChanged();
            }
        }
        /// <summary>
        /// Mouse moves only update the preview point and repaint; in mask mode the point stops
        /// following the cursor once the polygon is closed.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // call base class first
            base.OnMouseMove(e);

            if (_bDrawMask)
            {
                if (!_bPolygonIsSet)
                {
                    _current = new Point(e.X, e.Y);
                }

                this.Invalidate();
            }
            else if (_bDrawMarker)
            {
                _current = new Point(e.X, e.Y);
                this.Invalidate();               
            }
            else if (_bDrawFence)
            {
                _current = new Point(e.X, e.Y);
                this.Invalidate();
            }
        }
        
        protected override void OnMouseLeave(EventArgs e)
        {
            // call base class first
            base.OnMouseLeave(e);
        }
        #endregion EVENT POINT

        #region EVENT HANDLER SYS

        // On boundaries changedevent
        public event EventHandler BoundsChanged;
        private void OnBoundsChanged()
        {
            // Copying the delegate to a local keeps an unsubscribe between the null check and the
            // call from making it null.
            EventHandler handler = BoundsChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        #endregion EVENT HANDLER SYS

        #region EVENT HANLDER DISPLAY
        protected override void OnPaint(PaintEventArgs pe)
        {
            // Holds this control's monitor while painting, so other code that locks the same
            // instance waits for the paint to finish.
            Monitor.Enter(this);

            Graphics g = pe.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            Color blue = Color.FromArgb(50, 0, 0, 255);
            SolidBrush blueBrush = new SolidBrush(blue);
            Pen cyanPen = new Pen(Color.Turquoise);
            Pen bluePen = new Pen(Color.MidnightBlue);
            Pen redPen = new Pen(Color.DarkOrange);

            cyanPen.Width = 2;
            bluePen.Width = 3;
            redPen.Width = 3;

            // Any exception while drawing is caught and ignored so painting goes on, and the
            // finally block disposes the brush and pens either way.
            try
            {
                if (_lastFrame != null)
                {
                    // The banner is drawn into the stored frame bitmap itself, not only on screen,
                    // so it stays in that bitmap and is drawn again on every repaint.
                    if (_delay > 0) // show waitforerror
                    {
                        MessageOsd(this._lastFrame, "Wait: " + _delay.ToString() + "s", 0.05f, 0.1f, 0.03f, Color.FromArgb(150, 255, 100, 100), Color.WhiteSmoke);
                    }
                    else if(_messageType == 1)// show max objects
                    {
                        MessageOsd(this._lastFrame, "Objects > " + _maxObjects.ToString(), 0.05f, 0.1f, 0.03f, Color.FromArgb(150, 255, 100, 100), Color.WhiteSmoke);
                    }

                    // Stretches the frame over the whole client area; the shape lists are in these
                    // same client coordinates.
                    g.DrawImage(this._lastFrame, 0, 0, this.Width, this.Height);

                    // draw
                    if (_polygon.Count > 0)
                    {
                        // The cursor point is appended temporarily so an open polygon previews its
                        // next edge. It is removed afterwards so the stored shape is unchanged.
                        if (_bPolygonIsSet == false)
                            _polygon.Add(_current);

                        // fill filter polygon
                        if (_bPolygonIsSet == false)
                            g.FillPolygon(blueBrush, _polygon.ToArray());

                        // draw filter polygon
                        g.DrawPolygon(cyanPen, _polygon.ToArray());

                        if (_bPolygonIsSet == false)
                            _polygon.RemoveAt(_polygon.Count - 1);
                    }

                    // The cursor is appended so an unfinished fence previews from its start point
                    // to the cursor; with an even count the extra point has no partner and is not
                    // drawn.
                    if (_fencesList.Count > 0)
                    {
                        _fencesList.Add(_current);
                        // Only even indices start a segment, so point pairs (0,1), (2,3) and so on
                        // are drawn.
                        for (int i = 0; i < _fencesList.Count - 1; ++i)
                        {
                            if (i % 2 == 0)
                                g.DrawLine(bluePen, _fencesList[i], _fencesList[i + 1]);
                        }
                        _fencesList.RemoveAt(_fencesList.Count - 1);
                    }

                    Point point1 = new Point();
                    Point point2 = new Point();

                    if (_markersList.Count > 0)
                    {
                        // As with fences, the cursor serves as the second corner of a rectangle
                        // still being placed.
                        _markersList.Add(_current);
                        for (int i = 0; i < _markersList.Count - 1; ++i)
                        {
                            if (i % 2 == 0)
                            {
                                // a and b are the corner offsets, giving the other two corners
                                // point1 = (x1, y0) and point2 = (x0, y1). Example: corners
                                // (10,20) and (50,80) give point1 (50,20) and point2 (10,80), and
                                // the four lines outline the rectangle.
                                int a = _markersList[i].X - _markersList[i + 1].X;
                                int b = _markersList[i].Y - _markersList[i + 1].Y;

                                point1.X = _markersList[i].X - a; point1.Y = _markersList[i].Y;
                                point2.X = _markersList[i].X; point2.Y = _markersList[i].Y - b;

                                g.DrawLine(redPen, point1, _markersList[i]);
                                g.DrawLine(redPen, point1, _markersList[i + 1]);

                                g.DrawLine(redPen, point2, _markersList[i]);
                                g.DrawLine(redPen, point2, _markersList[i + 1]);
                            }
                        }
                        // Removing the preview point keeps the stored list unchanged.
                        _markersList.RemoveAt(_markersList.Count - 1);
                    }
                }
            }
            catch { }
            finally
            {
                blueBrush.Dispose();
                cyanPen.Dispose();
                bluePen.Dispose();
                redPen.Dispose();
            }

            Monitor.Exit(this);
            // The base call runs after the lock is released and raises the Paint event for any
            // subscribers.
            base.OnPaint(pe);
        }
        #endregion EVENT HANLDER DISPLAY

        #region MASK PROCESSING
           /// <summary>
           /// Blacks out an existing mask so ProcessFilter changes nothing; does nothing before the
           /// first CreateMask.
           /// </summary>
           public void SetEmptyMask()
           {
               if (m_mask != null)
               {
                   Graphics g = Graphics.FromImage(this.m_mask);
                   g.Clear(Color.Black);
                   g.Dispose();
               }
           }
           /// <summary>
           /// Renders the polygon as black on a white background, scaled from control coordinates
           /// to image pixels; an empty polygon leaves the mask all white.
           /// </summary>
           public void CreateMask(Bitmap img, Point[] polygon)
           {
               if (m_mask == null)
               {
                   // Created only once; later calls redraw into it at its first size, whatever
                   // size the new image has.
                   m_mask = new Bitmap(img.Width, img.Height, img.PixelFormat);
               }

               Graphics g = Graphics.FromImage(m_mask);

               // draw white area
               g.Clear(Color.White);

               if (polygon.Length > 0)
               {
                   // Example: a 400-wide control and an 800-wide image give scaleX 2, so vertex X
                   // 100 maps to 200.
                   double scaleX = Convert.ToDouble(img.Width) / Convert.ToDouble(this.Width);
                   double scaleY = Convert.ToDouble(img.Height) / Convert.ToDouble(this.Height);

                   List<Point> list = new List<Point>();

                   foreach (Point p in polygon)
                   {
                       list.Add(new Point((int)(p.X * scaleX), (int)(p.Y * scaleY)));
                   }

                   // draw black area
                   g.FillPolygon(Brushes.Black, list.ToArray());
               }
               g.Dispose();
           }
           /// <summary>
           /// Builds the mask from the current polygon on first use, then whitens every frame byte
           /// outside the polygon; with an empty polygon the all-white mask turns the whole frame
           /// white.
           /// </summary>
           public void ApplyMask(Bitmap img)
           {
               if (m_mask == null)
                   CreateMask(img, _polygon.ToArray());

               if (m_mask != null && img != null)
                   ProcessFilter(img, m_mask);
           }
           /// <summary>
           /// Writes the mask as a JPEG to a fixed path on disk; does nothing before a mask exists.
           /// </summary>
           public void SaveMask()
           {
               if (m_mask != null)
               {
                   this.m_mask.Save("c:/mask.jpg");
               }
           }
           /// <summary>
           /// Returns the internal bitmap, not a copy; the control keeps drawing into it.
           /// </summary>
           public Bitmap GetMask()
           {
               return m_mask;
           }

           #region  OPTIMIZE AREA   

           /// <summary>
           /// Counts pixels whose ARGB value exactly equals color, alpha included, and divides by
           /// the pixel count: 25 matches in a 10x10 image give 0.25. A zero-sized image gives NaN
           /// from 0/0.
           /// </summary>
           public float PixColorRate(Bitmap img, Color color)
           {
               float pixcolor = 0;
               for (int i = 0; i < img.Width; ++i)
               {
                   for (int j = 0; j < img.Height; ++j)
                   {
                       if (color.ToArgb() == img.GetPixel(i, j).ToArgb()) pixcolor++;
                   }
               }
               return pixcolor / (img.Height * img.Width);
           }
           #endregion   //  ---------------------------------------------

           /// <summary>
           /// Creates the mask if it is missing, then draws the polygon outline into the frame in
           /// frame pixels; the ref argument is drawn on in place and never reassigned.
           /// </summary>
           public void DrawMaskContour(ref Bitmap frame)
           {
               if (m_mask == null)
               {
                   CreateMask(frame, this._polygon.ToArray());
               }

               // get resulting polygon
               if (_polygon.Count > 0)
               {
                   double scaleX = Convert.ToDouble(frame.Width) / Convert.ToDouble(this.Width);
                   double scaleY = Convert.ToDouble(frame.Height) / Convert.ToDouble(this.Height);

                   Graphics g = System.Drawing.Graphics.FromImage(frame);
                   g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                   Pen grayPen = new Pen(Color.DarkGray);
                   grayPen.Width = 2;

                   List<Point> list = new List<Point>();


                   foreach (Point p in _polygon)
                   {
                       list.Add(new Point((int)(p.X * scaleX), (int)(p.Y * scaleY)));
                   }
                   g.DrawPolygon(grayPen, list.ToArray());
                   g.Dispose();
                   grayPen.Dispose();
               }
           }

           /// <summary>
           /// Draws each complete fence pair into the frame, scaled from control to frame pixels;
           /// an unpaired last point is not drawn.
           /// </summary>
           public void DrawFences(ref Bitmap frame)
           {
               if (_fencesList.Count > 0)
               {
                   double scaleX = Convert.ToDouble(frame.Width) / Convert.ToDouble(this.Width);
                   double scaleY = Convert.ToDouble(frame.Height) / Convert.ToDouble(this.Height);

                   Graphics g = Graphics.FromImage(frame);
                   g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                   Pen bluePen = new Pen(Color.MidnightBlue);
                   bluePen.Width = 3;

                   for (int i = 0; i < _fencesList.Count - 1; ++i)
                   {
                       if (i % 2 == 0)
                       {
                           Point p1 = new Point((int)(_fencesList[i].X * scaleX), (int)(_fencesList[i].Y * scaleY));
                           Point p2 = new Point((int)(_fencesList[i + 1].X * scaleX), (int)(_fencesList[i + 1].Y * scaleY));

                           g.DrawLine(bluePen, p1, p2);
                       }
                   }
                   g.Dispose();
                   bluePen.Dispose();
               }
           }

           /// <summary>
           /// Whitens masked areas in place: each image byte becomes the larger of itself and the
           /// mask byte at the same offset. Formats other than the four listed are left untouched.
           /// </summary>
           public unsafe void ProcessFilter(Bitmap image, Bitmap mask)
           {
               PixelFormat pixelFormat = image.PixelFormat;
               int width = image.Width;
               int height = image.Height;
               if ((pixelFormat == PixelFormat.Format8bppIndexed) || (pixelFormat == PixelFormat.Format24bppRgb) ||
                   (pixelFormat == PixelFormat.Format32bppRgb) || (pixelFormat == PixelFormat.Format32bppArgb))
               {
                   // Bytes per pixel: 1 for 8-bit indexed, 3 for 24-bit, 4 for both 32-bit
                   // formats.
                   int pixelSize = (pixelFormat == PixelFormat.Format8bppIndexed) ? 1 :
                                   (pixelFormat == PixelFormat.Format24bppRgb) ? 3 : 4;
                   // Bytes per row of pixel data, e.g. 640 pixels at 24 bpp give 1920.
                   int lineSize = width * pixelSize;
                   int skipPixels = 0;
                   int skipPixels2 = 0;

                   bmData_img = image.LockBits(
                       new Rectangle(0, 0, image.Width, image.Height),
                       ImageLockMode.ReadWrite, image.PixelFormat);

                   // The mask is read at the same byte offsets as the image, so both must share
                   // size and pixel format.
                   bmData_mask = mask.LockBits(
                       new Rectangle(0, 0, mask.Width, mask.Height),
                       ImageLockMode.ReadWrite, mask.PixelFormat);

                   byte* ptr = (byte*)bmData_img.Scan0;
                   byte* ptr2 = (byte*)bmData_mask.Scan0;

                   //Apply mask filter
                   for (int y = 0; y < height; y++)
                   {
                       for (int x = 0; x < lineSize; x++)
                       {
                           // A mask byte of 0 keeps the image byte and 255 forces it to 255; for
                           // 32-bit images this applies to the alpha byte too.
                           if (*ptr2 > *ptr)
                               *ptr = *ptr2;

                           ptr++; ptr2++;
                       }
                       ptr += skipPixels;
                       ptr2 += skipPixels2;
                   }

                   // Unlock display bitmap
                   image.UnlockBits(bmData_img);
                   mask.UnlockBits(bmData_mask);
               }
           }

           /// <summary>
           /// Draws each complete marker pair into the frame as a rectangle scaled to frame pixels;
           /// an unpaired last corner is not drawn.
           /// </summary>
           public void DrawMarkers(ref Bitmap frame)
           {
               if (_markersList.Count > 0)
               {
                   // get resulting markers
                   double scaleX = Convert.ToDouble(frame.Width) / Convert.ToDouble(this.Width);
                   double scaleY = Convert.ToDouble(frame.Height) / Convert.ToDouble(this.Height);

                   Graphics g = Graphics.FromImage(frame);
                   g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                   Pen bluePen = new Pen(Color.MidnightBlue);
                   bluePen.Width = 3;

                   for (int i = 0; i < _markersList.Count - 1; ++i)
                   {
                       if (i % 2 == 0)
                       {
                           // A marker pair is drawn as a rectangle anchored at its top-left
                           // corner with an absolute width and height, whichever corner was
                           // clicked first.
                           int scaledWidth = Math.Abs((int)(_markersList[i].X * scaleX) - (int)(_markersList[i + 1].X * scaleX));
                           int scaledHeight = Math.Abs((int)(_markersList[i].Y * scaleY) - (int)(_markersList[i + 1].Y * scaleY));
                           // Example: corners (50,80) and (10,20) at scale 2 give location (20,40)
                           // and size 80x120.
                           Point scaledLocation = new Point((int)(Math.Min(_markersList[i].X, _markersList[i + 1].X) * scaleX), (int)(Math.Min(_markersList[i].Y, _markersList[i + 1].Y) * scaleY));
                           g.DrawRectangle(bluePen, new Rectangle(scaledLocation, new Size(scaledWidth, scaledHeight)));
                       }
                   }
                   g.Dispose();
                   bluePen.Dispose();
               }
           }
           

           /// <summary>
           /// Leaves marker mode, removes all marker rectangles and clears the set flag.
           /// </summary>
           public void ClearMarkers(int channel_id)
           {
               _bDrawMarker = false;
               _markersList.Clear();
               _bMarkersAreSet = false;
           }

           /// <summary>
           /// Position and font size are fractions of the frame: on a 640x480 frame, p_x 0.05, p_y
           /// 0.1 and size_font 0.03 give x 32, y 48 and a 14-point Arial font. A box the size of
           /// the measured text is filled first, then the text is drawn over it.
           /// </summary>
           public void MessageOsd(Bitmap frame, string message, float p_x, float p_y, float size_font, Color color_bg, Color color_text)
           {
               Graphics g = System.Drawing.Graphics.FromImage(frame);
               int width = frame.Width;
               int height = frame.Height;

               int x = (int)(p_x * width);
               int y = (int)(p_y * height);
               int size = (int)(size_font * height);

               Font font = new Font("Arial", size);
               Point positions = new Point(x, y);

               SizeF sizes = g.MeasureString(message, font);
               SolidBrush bgBrush = new SolidBrush(color_bg);
               g.FillRectangle(bgBrush, new Rectangle(positions, sizes.ToSize()));
 
               SolidBrush brush = new SolidBrush(color_text);
               g.DrawString(message, font, brush, positions);

               g.Dispose();
               font.Dispose();
               bgBrush.Dispose();
               brush.Dispose();
           }

           #endregion // MASK PROCESSING

        #region Component Designer generated code

        /// <summary>
        /// Disposes the designer components container when disposing is true, then lets the base
        /// panel release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if ((disposing) && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Thresholder));
            this.SuspendLayout();
            // 
            // Thresholder
            // 
            this.BackColor = System.Drawing.Color.Black;
            this.Cursor = System.Windows.Forms.Cursors.Default;
            this.MinimumSize = new System.Drawing.Size(100, 100);
            resources.ApplyResources(this, "$this");
            this.ResumeLayout(false);

        }

        #endregion


    }
}
