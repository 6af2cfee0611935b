/*
 * Records and draws one X/Y trace on a graph. Values from bound channels, or set directly, are
 * turned into pixel positions by Update. Those positions go into a 10000-slot ring of points,
 * grouped into a 1000-slot ring of time-stamped segments that Draw paints in colours fading toward
 * the background over PersistTime. Update draws nothing itself; it sets ref flags telling the
 * caller whether erasing, drawing, pen redraws or a full refresh are needed. ProgressDisplayInfo
 * moves the pen position between the slots that Update writes and that DrawPen and Erase read. A
 * trace can be frozen into a storage copy, which holds its points in one recoloured segment and
 * ignores further updates.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

using CyveDex.Channels;
using CyveDex.Values;

namespace CyveDex.Controls
{
	[DefaultProperty("Value")]
	[TypeConverter(typeof(ObjectTypeConverter))]
	public class XYTrace : SubObjectBase
	{
		//Constants
		private const int MIN_SEGMENTS = 20;
		/// <summary>
		/// Size of the segment ring. Initialise and Recalculate also use it as a segment duration
		/// of 1000 ms.
		/// </summary>
		private const int MAX_SEGMENTS = 1000;
		/// <summary>
		/// Size of the point ring. Indices wrap back to 0 when they reach this value.
		/// </summary>
		private const int MAX_POINTS = 10000;
		//Private members
		private bool enabled;
		private Color lineColor;
		private int width;
		private object xValue;
		private double xMinimum;
		private double xMaximum;
		private IChannel xSourceChannel;
		private string xSource;
		private XRangeSources xRangeSource;
		private object yValue;
		private double yMinimum;
		private double yMaximum;
		private IChannel ySourceChannel;
		private string ySource;
		private YRangeSources yRangeSource;
		private bool fade;
		private int persistTime;
		private bool lineVisible;
		private PenStyles penStyle;
		private bool penVisible;
		private Color penColor;
		private bool showMarks;
		private PenStyles markStyle;

		/// <summary>
		/// Ring of segments whose live range runs from oldestSegment forward to currentSegment,
		/// wrapping at MAX_SEGMENTS. Slots are created lazily and reused after that.
		/// </summary>
		private Segment[] segments;
		/// <summary>
		/// The live range is oldestSegment to currentSegment. When both are equal, only one segment
		/// holds points.
		/// </summary>
		private int oldestSegment, currentSegment;

		private double[] xData, yData;
		/// <summary>
		/// Ring of pixel positions shared by all segments. Each segment addresses it by startPt and
		/// noOfPts.
		/// </summary>
		private Point[] points;
		/// <summary>
		/// currentPoint is the slot last written, nextPoint is the next slot to write, and
		/// oldestPoint is the startPt of the oldest segment. Update compares nextPoint with
		/// oldestPoint to detect that the ring is about to overrun old data.
		/// </summary>
		private int currentPoint, oldestPoint, nextPoint;

		/// <summary>
		/// Set only by SetStorage. A storage trace ignores Update, Erase, pens and marks, and is
		/// only drawn.
		/// </summary>
		private bool storage;

		/// <summary>
		/// Milliseconds a segment stays current before Update starts a new one. Recalculate derives
		/// it from PersistTime.
		/// </summary>
		private int timePerSegment;
		/// <summary>
		/// Becomes false when the latest sample is off-scale or not numeric. The next valid sample
		/// then starts a fresh segment, so no line joins across the gap.
		/// </summary>
		private bool currentDataValid;

		/// <summary>
		/// One run of consecutive points with a single colour and creation time. erase marks it as
		/// expired and waiting for EraseSegments to paint it out.
		/// </summary>
		private class Segment
		{
			public Color color;
			public int startPt, noOfPts, startTime;
			public bool erase;

			public Segment(Color Color)
			{
				color = Color;
				startPt = 0;
				noOfPts = 0;
				startTime = Environment.TickCount;
				erase = false;
			}
		}

		/// <summary>
		/// A marker placed by SetMark at the pen position, with the tick count used for fading and
		/// for deciding when EraseMarks drops it.
		/// </summary>
		private class Mark
		{
			public PenStyles style;
			public Color color;
			public int time;
			public Point position;

			public Mark(PenStyles Style, Color Clr, int Time, Point Position)
			{
				style = Style;
				color = Clr;
				time = Time;
				position = Position;
			}
		}

		private Queue marks;

		/// <summary>
		/// The three instances hold the pen position as computed by Update (next), as drawn by
		/// DrawPen (current), and as last drawn, for Erase to paint over (last).
		/// </summary>
		private class DisplayInfo
		{
			public Point position;
			public PenStyles penStyle;
		}

		/// <summary>
		/// These three instances live for the life of the trace. ProgressDisplayInfo copies fields
		/// between them rather than swapping references.
		/// </summary>
		private DisplayInfo lastInfo, currentInfo, nextInfo;

		private Value convertedXValue, convertedYValue;

		private bool penDisplayed;

		private ValueChangedEventHandler srcHdlr;
		private PropertyChangedEventHandler propertyHdlr;

		//Static members
		private static Bitmap[] penBitmaps = null;

		/// <summary>
		/// The default colour Red matches what ShouldSerializeLineColor and ShouldSerializePenColor
		/// treat as the default.
		/// </summary>
		public XYTrace()
		{
			Initialise(Color.Red);
		}

		public XYTrace(Color LineColor)
		{
			Initialise(LineColor);
		}

		private void Initialise(Color Clr)
		{
			if (penBitmaps == null)
			{
				penBitmaps = new Bitmap[8];

				for (int i = 0; i < 8; ++i)
				{
					// Loads the manifest resources pen1.bmp to pen8.bmp scoped to the XYGraph
					// type, copying each into a new Bitmap. White is then made transparent so only
					// the glyph is drawn.
					penBitmaps[i] = new Bitmap(new Bitmap(typeof(XYGraph), "pen" + (i+1) + ".bmp"));
					penBitmaps[i].MakeTransparent(Color.White);
				}
			}

			enabled = true;
			lineColor = Clr;
			width = 1;
			xValue = 0d;
			xMinimum = 0d;
			xMaximum = 100d;
			xSourceChannel = null;
			xSource = "";
			xRangeSource = XRangeSources.BottomScale;
			yValue = 0d;
			yMinimum = 0d;
			yMaximum = 100d;
			ySourceChannel = null;
			ySource = "";
			yRangeSource = YRangeSources.LeftScale;
			fade = true;
			lineVisible = true;
			persistTime = 5000;
			penStyle = PenStyles.Cross;
			penVisible = true;
			penColor = Clr;
			showMarks = true;
			markStyle = PenStyles.Cross;

			srcHdlr = new ValueChangedEventHandler(OnValueChanged);
			propertyHdlr = new PropertyChangedEventHandler(OnSourcePropertyChanged);

			convertedXValue = Values.Values.Zero;
			convertedYValue = Values.Values.Zero;

			storage = false;
			// Starts at 1000 ms until Recalculate computes a value from PersistTime.
			timePerSegment = MAX_SEGMENTS;
			currentDataValid = true;

			currentPoint = 0;

			penDisplayed = false;
			marks = new Queue();

			lastInfo = new DisplayInfo();
			currentInfo = new DisplayInfo();
			nextInfo = new DisplayInfo();

			xData = new double[MAX_POINTS];
			yData = new double[MAX_POINTS];
			points = new Point[MAX_POINTS];
			points.Initialize();

			segments = new Segment[MAX_SEGMENTS];

			// Clear creates segment 0. Update and Draw rely on this, because they read
			// segments[oldestSegment] without a null check.
			Clear(true);
		}

		[
		Description("Gets or sets the color of the Trace Line"),
		Category("Trace"),
		]
		public Color LineColor
		{
			get { return lineColor; }
			set
			{
				if (lineColor != value)
				{
					lineColor = value;
					OnPropertyChanged("LineColor");
				}
			}
		}

		/// <summary>
		/// Only non-red colours are persisted, since both constructors' default path sets Red.
		/// </summary>
		private bool ShouldSerializeLineColor()
		{
			return lineColor != Color.Red;
		}

		[
		Description("Gets or sets the color of the Trace Pen"),
		Category("Trace"),
		]
		public Color PenColor
		{
			get { return penColor; }
			set
			{
				if (penColor != value)
				{
					penColor = value;
					OnPropertyChanged("PenColor");
				}
			}
		}

		private bool ShouldSerializePenColor()
		{
			return penColor != Color.Red;
		}

		[
		Description("Gets or sets whether the Trace is enabled"),
		Category("Trace"),
		DefaultValue(true)
		]
		public bool Enabled
		{
			get { return enabled; }
			set
			{
				if (enabled != value)
				{
					enabled = value;
					OnPropertyChanged("Enabled");
				}
			}
		}

		[
		Description("Gets or sets the current X Value"),
		Category("Trace")
		]
		public object XValue
		{
			get { return xValue; }
			// xValue != value compares object references. A newly boxed double equal to the old
			// one therefore still passes and raises PropertyChanged.
			set
			{
				if (xValue != value)
				{
					xValue = value;
					// Accepts a Values.Double or a boxed double. Any other type, including null,
					// becomes TypeMismatch, which Update treats as an invalid sample.
					Value convertedValue = value as Values.Double;
					if (convertedValue == null && value is double)
						convertedValue = new Values.Double((double)value);

					if (convertedValue == null)
						convertedValue = Values.Values.TypeMismatch;

					if (convertedValue.CompareTo(convertedXValue) != 0)
						convertedXValue = convertedValue;

					OnPropertyChanged("XValue");
				}
			}
		}

		/// <summary>
		/// The live value is never written by the designer. Only the source name is persisted.
		/// </summary>
		private bool ShouldSerializeXValue()
		{
			return false;
		}

		[
		Description("Gets or sets the object that is the Source of the Trace's X Value"),
		Category("Trace")
		]
		public IChannel XSourceChannel
		{
			get { return xSourceChannel; }
			set 
			{
				// Moving the handlers from the old channel to the new one keeps events from a
				// detached channel out of OnValueChanged.
				if (xSourceChannel != value)
				{
					if (xSourceChannel != null)
					{
						xSourceChannel.ValueChanged -= srcHdlr;
						xSourceChannel.PropertyChanged -= propertyHdlr;
					}

					xSourceChannel = value;

					if (xSourceChannel != null)
					{
						xSourceChannel.ValueChanged += srcHdlr;
						xSourceChannel.PropertyChanged += propertyHdlr;
						// Pulls the channel's current value at once, so the trace does not wait
						// for the next ValueChanged.
						XValue = xSourceChannel.Value;
					}

					OnPropertyChanged("XSourceChannel");
				}
			}
		}

		private bool ShouldSerializeXSourceChannel()
		{
			return false;
		}

		[
		Description("Gets or sets the name of the object to be the X Source"),
		Category("Trace"),
		DefaultValue("")
		]
		public string XSource
		{
			get { return xSource; }
			set
			{
				if (xSource != value)
				{
					xSource = value;
					OnPropertyChanged("XSource");
				}
				// Re-resolves the channel on every assignment, even an unchanged name. A name that
				// does not resolve to an IChannel sets the channel to null, which unsubscribes the
				// old one.
				XSourceChannel = OnObjectSearch(xSource)as IChannel;
			}
		}

		[
		Description("Gets or sets the Maximum X value displayed on the Graph"),
		Category("Trace"),
		DefaultValue(100.0)
		]
		public double XMaximum
		{
			get { return xMaximum; }
			set
			{
				if (xMaximum != value)
				{
					xMaximum = value;
					OnPropertyChanged("XMaximum");
				}
			}
		}

		[
		Description("Gets or sets the Minimum X value displayed on the Graph"),
		Category("Trace"),
		DefaultValue(0.0)
		]
		public double XMinimum
		{
			get { return xMinimum; }
			set
			{
				if (xMinimum != value)
				{
					xMinimum = value;
					OnPropertyChanged("XMinimum");
				}
			}
		}

		[
		Description("Gets or sets the source of the Minimum and Maximum X values displayed"),
		Category("Trace"),
		DefaultValue(XRangeSources.BottomScale)
		]
		public XRangeSources XRangeSource
		{
			get { return xRangeSource; }
			set
			{
				if (xRangeSource != value)
				{
					xRangeSource = value;
					OnPropertyChanged("XRangeSource");
				}

			}
		}

		[
		Description("Gets or sets the current Y Value"),
		Category("Trace")
		]
		public object YValue
		{
			get { return yValue; }
			set
			{
				if (yValue != value)
				{
					yValue = value;
					// Same conversion as XValue: Values.Double and boxed double pass, and
					// everything else becomes TypeMismatch.
					Value convertedValue = value as Values.Double;
					if (convertedValue == null && value is double)
						convertedValue = new Values.Double((double)value);

					if (convertedValue == null)
						convertedValue = Values.Values.TypeMismatch;

					if (convertedValue.CompareTo(convertedYValue) != 0)
						convertedYValue = convertedValue;

					OnPropertyChanged("YValue");
				}
			}
		}

		private bool ShouldSerializeYValue()
		{
			return false;
		}

		[
		Description("Gets or sets the object that is the Source of the Trace's Y Value"),
		Category("Trace")
		]
		public IChannel YSourceChannel
		{
			get { return ySourceChannel; }
			set 
			{
				if (ySourceChannel != value)
				{
					if (ySourceChannel != null)
					{
						ySourceChannel.ValueChanged -= srcHdlr;
						ySourceChannel.PropertyChanged -= propertyHdlr;
					}

					ySourceChannel = value;

					if (ySourceChannel != null)
					{
						ySourceChannel.ValueChanged += srcHdlr;
						ySourceChannel.PropertyChanged += propertyHdlr;
						YValue = ySourceChannel.Value;
					}

					OnPropertyChanged("YSourceChannel");
				}
			}
		}

		private bool ShouldSerializeYSourceChannel()
		{
			return false;
		}

		[
		Description("Gets or sets the name of the object to be the Y Source"),
		Category("Trace"),
		DefaultValue("")
		]
		public string YSource
		{
			get { return ySource; }
			set
			{
				if (ySource != value)
				{
					ySource = value;
					OnPropertyChanged("YSource");
				}
				// As with XSource, a lookup that fails or returns a non-channel object detaches
				// the Y channel.
				YSourceChannel = OnObjectSearch(ySource)as IChannel;
			}
		}

		[
		Description("Gets or sets the Maximum Y value displayed on the Graph"),
		Category("Trace"),
		DefaultValue(100.0)
		]
		public double YMaximum
		{
			get { return yMaximum; }
			set
			{
				if (yMaximum != value)
				{
					yMaximum = value;
					OnPropertyChanged("YMaximum");
				}
			}
		}

		[
		Description("Gets or sets the Minimum Y value displayed on the Graph"),
		Category("Trace"),
		DefaultValue(0.0)
		]
		public double YMinimum
		{
			get { return yMinimum; }
			set
			{
				if (yMinimum != value)
				{
					yMinimum = value;
					OnPropertyChanged("YMinimum");
				}
			}
		}

		[
		Description("Gets or sets the source of the Minimum and Maximum Y values displayed"),
		Category("Trace"),
		DefaultValue(YRangeSources.LeftScale)
		]
		public YRangeSources YRangeSource
		{
			get { return yRangeSource; }
			set
			{
				if (yRangeSource != value)
				{
					yRangeSource = value;
					OnPropertyChanged("YRangeSource");
				}

			}
		}

		[
		Description("Gets or sets the width of the Trace line in pixels"),
		Category("Trace"),
		DefaultValue(1)
		]
		public int Width
		{
			get { return width; }
			set
			{
				if (width != value)
				{
					width = value;
					OnPropertyChanged("Width");
				}
			}
		}

		[
		Description("Gets or sets the time that Trace line remains visible in milliseconds."),
		Category("Trace"),
		DefaultValue(5000)
		]
		public int PersistTime
		{
			get { return persistTime; }
			set
			{
				if (persistTime != value)
				{
					persistTime = value;
					OnPropertyChanged("PersistTime");
				}

			}
		}

		[
		Description("Gets or sets the style of the Trace Pen"),
		Category("Trace"),
		DefaultValue(PenStyles.Cross)
		]
		public PenStyles PenStyle
		{
			get { return penStyle; }
			set
			{
				if (penStyle != value)
				{
					penStyle = value;
					OnPropertyChanged("PenStyle");
				}

			}
		}

		[
		Description("Gets or sets the style of the trace Marks"),
		Category("Trace"),
		DefaultValue(PenStyles.Cross)
		]
		public PenStyles MarkStyle
		{
			get { return markStyle; }
			set
			{
				if (markStyle != value)
				{
					markStyle = value;
					OnPropertyChanged("MarkStyle");
				}

			}
		}

		[
		Description("Gets or sets whether the line fades out gradually or just disappears"),
		Category("Trace"),
		DefaultValue(true)
		]
		public bool Fade
		{
			get { return fade; }
			set
			{
				if (fade != value)
				{
					fade = value;
					OnPropertyChanged("Fade");
				}
			}
		}

		[
		Description("Gets or sets whether the Trace line is shown"),
		Category("Trace"),
		DefaultValue(true)
		]
		public bool LineVisible
		{
			get { return lineVisible; }
			set
			{
				if (lineVisible != value)
				{
					lineVisible = value;
					OnPropertyChanged("LineVisible");
				}
			}
		}

		[
		Description("Gets or sets whether the pen is shown"),
		Category("Trace"),
		DefaultValue(true)
		]
		public bool PenVisible
		{
			get { return penVisible; }
			set
			{
				if (penVisible != value)
				{
					penVisible = value;
					OnPropertyChanged("PenVisible");
				}
			}
		}

		[
		Description("Gets or sets whether the marks are shown"),
		Category("Trace"),
		DefaultValue(true)
		]
		public bool ShowMarks
		{
			get { return showMarks; }
			set
			{
				if (showMarks != value)
				{
					showMarks = value;
					OnPropertyChanged("ShowMarks");
				}
			}
		}

		/// <summary>
		/// Records a mark only while there is a valid live sample. The mark takes the last stored
		/// point, not the pending nextInfo position.
		/// </summary>
		public void SetMark()
		{
			if (enabled && !storage && currentDataValid)
			{
				// marks is locked here and in DrawMarks and EraseMarks, so marks can be added
				// while drawing code walks the queue.
				lock(this)
				{
					marks.Enqueue(new Mark(markStyle, penColor, Environment.TickCount, points[currentPoint]));
				}
			}
		}

		/// <summary>
		/// After the copy is built, this trace is hard-cleared, marks included, so the live trace
		/// starts empty.
		/// </summary>
		public void CopyToStorage(out XYTrace Copy)
		{
			Copy = new XYTrace();
			Copy.SetInfo(currentPoint, nextPoint, oldestPoint, points, currentSegment, oldestSegment, segments, marks, width, lineColor);
			Clear(true);
		}

		/// <summary>
		/// Rebuilds the source's live points, in order from OldestSeg to CurrentSeg, as one
		/// contiguous run starting at index 0. That run becomes a single segment 0 in this trace.
		/// </summary>
		private void SetInfo(int CurrentPt, int NextPt, int OldestPt, Point[] Pts,
			int CurrentSeg, int OldestSeg, Segment[] Segments, Queue Marks, int Width, Color LineColor)
		{
			int noOfPts = 0;

			Clear(true);

			width = Width;
			lineColor = LineColor;

			currentPoint = CurrentPt;
			nextPoint = NextPt;
			oldestPoint = OldestPt;
			points = new Point[Pts.Length];

			currentSegment = 0;
			oldestSegment = 0;

			// Walks the source segment ring with wraparound, stopping after CurrentSeg. For
			// example, with OldestSeg 998 and CurrentSeg 1, it visits 998, 999, 0 and 1.
			int i = OldestSeg;

			while (true)
			{
				if ( i== MAX_SEGMENTS)
					i = 0;

				if (Segments[i] != null)
				{
					Array.Copy(Pts, Segments[i].startPt, points, noOfPts, Segments[i].noOfPts);
					noOfPts += Segments[i].noOfPts;
				}

				if (i == CurrentSeg)
					break;

				i++;
			}

			if (segments[0] == null)
				segments[0] = new Segment(lineColor);

			segments[0].noOfPts = noOfPts;
			segments[0].startPt = 0;
			// The merged segment takes the creation time of the source's oldest segment.
			segments[0].startTime = Segments[OldestSeg].startTime;
			segments[0].color = lineColor;
			segments[0].erase = false;

			// Mark is a class, so this queue holds the same Mark instances as Marks.
			// CalculateStoredColours later changes their colour in place.
			foreach (Mark m in Marks)
			{
				marks.Enqueue(m);
			}
		}

		/// <summary>
		/// Turns this copy into a static record: it detaches from its sources, never expires, never
		/// fades, and is recoloured to stand apart from the live trace.
		/// </summary>
		protected internal void SetStorage()
		{
			Disconnect();
			storage = true;
			persistTime = 0;
			fade = false;
			lineVisible = true;
			CalculateStoredColours();
		}

		/// <summary>
		/// Returns true when anything was painted, meaning a visible segment with at least two
		/// points or any queued mark.
		/// </summary>
		protected internal bool Draw(Graphics g, Color BackColor)
		{
			if (!enabled)
				return false;

			bool display = false;

			if (lineVisible && points != null)
			{
				if (DrawSegments(g, BackColor))
					display = true;
			}

			if (marks.Count > 0)
			{
				DrawMarks(g, BackColor);
				display = true;
			}

			return display;
		}

		private bool DrawSegments(Graphics g, Color BackColor)
		{
			bool display = false;

			// Visits segments from oldest to current with wraparound. Segments with fewer than two
			// points are skipped, because DrawLines needs at least two.
			for (int segment = oldestSegment;;++segment)
			{
				if (segment == MAX_SEGMENTS)
					segment = 0;

				if (segments[segment] != null)
				{
					if (segments[segment].noOfPts > 1)
					{
						Color c;

						if (fade && persistTime > 0)
							c = FadeColor(segments[segment].color, Environment.TickCount, segments[segment].startTime, BackColor);
						else
							c = segments[segment].color;

						DrawSingleSegment(g, segment, c);
						display = true;
					}
				}

				if (segment == currentSegment)
					break;
			}

			return display;
		}

		/// <summary>
		/// ratio is the fraction of PersistTime remaining, clamped to 0 to 1. Each channel moves
		/// from the back colour toward the original by that fraction, and alpha runs from 100 up to
		/// 255. For example, with persistTime 5000, created at 1000 and now at 3500, ratio is 0.5:
		/// red 255 over black gives 127, and alpha is 177.
		/// </summary>
		private Color FadeColor(Color OriginalColor, int CurrentTime, int CreationTime, Color BackColor)
		{
			int red, green, blue;

			double ratio = ((CreationTime + persistTime) - CurrentTime)/(double)persistTime;

			if (ratio < 0.0)
				ratio = 0.0;
			else if (ratio > 1.0)
				ratio = 1.0;

			red = BackColor.R + (int)((OriginalColor.R - BackColor.R) * ratio);
			green = BackColor.G + (int)((OriginalColor.G - BackColor.G) * ratio);
			blue = BackColor.B + (int)((OriginalColor.B - BackColor. B) * ratio);

			int a = (int)(155.0 * ratio) + 100;

			return Color.FromArgb(a, red, green, blue);
		}

		/// <summary>
		/// Picks one colour from the oldest segment's colour, darkened, or lightened if
		/// ControlPaint.Dark returns it unchanged. Every live segment and every mark gets that
		/// colour.
		/// </summary>
		private void CalculateStoredColours()
		{
			//Convert to 'faded' color
			int i = oldestSegment;
			Color newColor = ControlPaint.Dark(segments[i].color);

			if (newColor == segments[i].color)
				newColor = ControlPaint.Light(segments[i].color);

			for (i = oldestSegment; ; i++)
			{
				if (i >= MAX_SEGMENTS)
					i = 0;

				// Assumes every slot from oldestSegment to currentSegment exists. This holds for a
				// copy built by SetInfo, where both indices are 0.
				segments[i].color = newColor;

				if (i == currentSegment)
					break;
			}

			foreach (Mark m in marks)
			{
				m.color = newColor;
			}
		}

		/// <summary>
		/// Copies the segment's points out of the ring into their own array, because DrawLines
		/// needs an array holding only those points.
		/// </summary>
		private void DrawSingleSegment(Graphics g, int SegmentIndex, Color SegmentColor)
		{
			Pen pen = new Pen(SegmentColor, width);
			Point[] pts = new Point[segments[SegmentIndex].noOfPts];

			Array.Copy(points, segments[SegmentIndex].startPt, pts, 0, segments[SegmentIndex].noOfPts);

			g.DrawLines(pen, pts);
			pen.Dispose();
		}

		/// <summary>
		/// Erasing means repainting in BackColor. Pens are erased at lastInfo's position, and
		/// traces through flagged segments and expired marks.
		/// </summary>
		protected internal bool Erase(Graphics g, bool ErasePens, bool EraseTraces, Color BackColor)
		{
			bool display = false;

			if (storage)
				return false;

			// penDisplayed stops the same pen position being painted over twice when no DrawPen
			// came between.
			if (ErasePens && penDisplayed)
			{
				DrawSingleMark(g, lastInfo.penStyle, lastInfo.position, BackColor);
				display = true;
				penDisplayed = false;
			}

			if (EraseTraces && enabled)
			{
				if (EraseSegments(g, BackColor))
					display = true;

				if (marks.Count > 0 && EraseMarks(g, BackColor))
					display = true;
			}
			return display;
		}

		/// <summary>
		/// Removes segments from the oldest end while they are flagged erase. If the current
		/// segment itself is flagged, the trace is reset with marks kept. oldestPoint is then
		/// resynchronised to the new oldest segment.
		/// </summary>
		private bool EraseSegments(Graphics g, Color BackColor)
		{
			bool display = false;

			while (segments[oldestSegment].erase)
			{
				if (lineVisible)
				{
					DrawSingleSegment(g, oldestSegment, BackColor);
					display = true;
				}

				if (oldestSegment == currentSegment)
				{
					Clear(false);
					break;
				}
				oldestSegment++;

				if (oldestSegment == MAX_SEGMENTS)
					oldestSegment = 0;
			}

			oldestPoint = segments[oldestSegment].startPt;

			return display;
		}

		/// <summary>
		/// Drops marks created before the oldest surviving segment, then paints the remaining marks
		/// in BackColor too. The caller checks Count first, because Peek on an empty queue throws.
		/// Returns whether marks remain.
		/// </summary>
		private bool EraseMarks(Graphics g, Color BackColor)
		{
			lock(this)
			{
				Mark m = (Mark)marks.Peek();

				while (m != null && m.time < segments[oldestSegment].startTime)
				{
					DrawSingleMark(g, m.style, m.position, BackColor);
					marks.Dequeue();
					if (marks.Count > 0)
						m = (Mark)marks.Peek();
					else
						break;
				}

				foreach (Mark m2 in marks)
				{
					DrawSingleMark(g, m2.style, m2.position, BackColor);
				}
			}

			return (marks.Count > 0);
		}

		protected internal void DrawPen(Graphics g)
		{
			if (enabled && !storage && penVisible && currentDataValid)
			{
				DrawSingleMark(g, currentInfo.penStyle, currentInfo.position, penColor);
				penDisplayed = true;
			}
		}

		/// <summary>
		/// Marks fade by their own creation time, independent of the segment they sit on.
		/// </summary>
		private void DrawMarks(Graphics g, Color BackColor)
		{
			if (showMarks)
			{
				lock(this)
				{
					foreach (Mark m in marks)
					{
						Color c;

						if (fade  && persistTime > 0)
							c = FadeColor(m.color, Environment.TickCount, m.time, BackColor);
						else
							c = m.color;

						DrawSingleMark(g, m.style, m.position, c);
					}
				}
			}
		}

		/// <summary>
		/// The pen bitmap is drawn centred on Pt, with its black pixels remapped to Clr. Drawing
		/// with BackColor therefore erases a glyph drawn earlier at the same spot.
		/// </summary>
		private void DrawSingleMark(Graphics g, PenStyles Style, Point Pt, Color Clr)
		{
			ImageAttributes attr = new ImageAttributes();

			ColorMap[] remapTable = new ColorMap[1];
			Bitmap bmp = penBitmaps[(int)Style];

			if (bmp != null)
			{
				Rectangle drawRect = new Rectangle(Pt.X, Pt.Y, bmp.Width, bmp.Height);
				drawRect.Offset(-bmp.Width/2, -bmp.Height/2);

				remapTable[0] = new ColorMap();
				remapTable[0].OldColor = Color.Black;
				remapTable[0].NewColor = Clr;
				attr.SetRemapTable(remapTable);

				g.DrawImage(bmp, drawRect, 0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel, attr);
			}
		}

		/// <summary>
		/// A hard clear also discards marks. A soft clear, from EraseSegments, keeps them. Either
		/// way segment 0 is replaced by a new segment stamped with the current time.
		/// </summary>
		private void Clear(bool Hard)
		{
			nextPoint = 0;
			oldestPoint = 0;
			currentSegment = 0;
			oldestSegment = 0;
			segments[0] = new Segment(lineColor);
			if (Hard)
				marks.Clear();
		}

		/// <summary>
		/// Maps the current converted X and Y values to a pixel in PaperRect and appends it to the
		/// point ring when it moved. It manages segment rollover, ring overrun and expiry, setting
		/// the ref flags for the caller.
		/// </summary>
		protected internal void Update(int CurrentTime, Rectangle PaperRect, Scale[] Scales,
			ref bool EraseTraces, ref bool DrawTraces, ref bool ErasePens, ref bool DrawPens, ref bool RefreshGraph)
		{
			if (enabled && !storage)
			{
				double xRatio, yRatio;

				if (convertedXValue is Values.Double && convertedYValue is Values.Double)
				{
					double xMin, xRange, yMin, yRange;
					GetRanges(Scales, out xMin, out xRange, out yMin, out yRange);
					// If a range is 0, the division gives infinity or NaN. Both fail the 0 to 1
					// test below, so the sample counts as off-scale.
					xRatio = (convertedXValue.ToDouble() -xMin)/xRange;
					yRatio = (convertedYValue.ToDouble() - yMin)/yRange;
				}
				else
				{
					// A fixed off-scale ratio forces the invalid-sample branch for non-numeric
					// values.
					xRatio = -0.02;
					yRatio = -0.02;
				}

				if ((CurrentTime - segments[currentSegment].startTime) > timePerSegment)
					StartNewSegment(ref RefreshGraph, ref EraseTraces);

				if (xRatio <= 1.0 && xRatio >= 0.0 && yRatio <= 1.0 && yRatio >= 0.0)
				{
					// X grows to the right. For example, with Left 10, Width 201 and xRatio 0.5, X
					// is 10 + (int)(0.5 * 200), which is 110.
					nextInfo.position.X =  PaperRect.Left + (int)(xRatio * (PaperRect.Width-1));
					// Y is inverted so larger values sit higher. The 0.99999 rounds fractional
					// pixels up: with Top 0, Height 101 and yRatio 0.255, the result is
					// (int)(0.99999 + 74.5), which is 75.
					nextInfo.position.Y = PaperRect.Top + (int)(0.99999 + (1.0 - yRatio) * (PaperRect.Height-1));
					nextInfo.penStyle = penStyle;

					// Only pixel changes are stored. A steady value adds no points and sets no
					// redraw flags.
					if (!nextInfo.position.Equals(points[currentPoint]))
					{
						ErasePens = true;
						DrawPens = true;
						DrawTraces = true;

						// The write position has caught up with an oldest segment already flagged
						// for erase. It is dropped at once, and a full refresh is requested
						// instead of waiting for EraseSegments.
						if (segments[oldestSegment].erase && nextPoint == oldestPoint)
						{
							oldestSegment++;

							if (oldestSegment == MAX_SEGMENTS)
								oldestSegment = 0;	

							oldestPoint = segments[oldestSegment].startPt;
							RefreshGraph = true;
						}

						// First valid sample after a gap. StartNewSegment seeds the new segment
						// with the last point before the gap, so noOfPts and startPt are reset
						// here to start cleanly at nextPoint.
						if (!currentDataValid)
						{
							currentDataValid = true;
							StartNewSegment(ref RefreshGraph, ref EraseTraces);
							segments[currentSegment].noOfPts = 0;
							segments[currentSegment].startPt = nextPoint;
							segments[currentSegment].startTime = Environment.TickCount;
						}

						currentPoint = nextPoint;
						points[currentPoint] = nextInfo.position;
						segments[currentSegment].noOfPts++;
						nextPoint++;

						if (nextPoint == MAX_POINTS)
							StartNewSegment(ref RefreshGraph, ref EraseTraces);

						// Stops one slot short of the oldest point. With only one segment, the
						// whole trace is cleared. Otherwise the oldest segment is flagged for
						// erase.
						if ((nextPoint+1) % MAX_POINTS == oldestPoint)
						{
							if (currentSegment == oldestSegment)
							{
								Clear(true);
								RefreshGraph = true;
							}
							else
							{
								segments[oldestSegment].erase = true;
								EraseTraces = true;
							}
						}
					}
				}
				else if (currentDataValid)
				{
					currentDataValid = false;
					ErasePens = true;
				}

				xData[currentPoint] = convertedXValue.ToDouble();
				yData[currentPoint] = convertedYValue.ToDouble();
				
				if (enabled && persistTime > 0)
				{	
					// Segments expire in order from the oldest. The walk stops at the first one
					// still young or too short to draw, and after the current one.
					for (int segment = oldestSegment; ; ++segment)
					{
						if (segment >= MAX_SEGMENTS)
							segment = 0;

						if (segments[segment].noOfPts <= 1 || (CurrentTime - segments[segment].startTime) <= persistTime)
							break;

						// An expiring current segment is first closed, so new points go into a
						// fresh segment rather than one about to be erased.
						if (segment == currentSegment)
							StartNewSegment(ref RefreshGraph, ref EraseTraces);

						segments[segment].erase = true;
						EraseTraces = true;

						if (segment == currentSegment)
							break;
					}
				}
			}
		}

		/// <summary>
		/// X and Y each come from a graph scale, from a numeric source channel's own limits, or
		/// from this trace's XMinimum/XMaximum and YMinimum/YMaximum. A non-numeric source channel
		/// falls back to the trace's limits.
		/// </summary>
		private void GetRanges(Scale[] Scales, out double XMin, out double XRange, out double YMin, out double YRange)
		{
			switch (xRangeSource)
			{
				case XRangeSources.BottomScale:
					XMin = Scales[(int)ScaleSides.Bottom].Minimum;
					XRange = Scales[(int)ScaleSides.Bottom].Maximum - XMin;
					break;
				case XRangeSources.TopScale:
					XMin = Scales[(int)ScaleSides.Top].Minimum;
					XRange = Scales[(int)ScaleSides.Top].Maximum - XMin;
					break;
				case XRangeSources.Source:
					if (xSourceChannel is INumericChannel)
					{
						INumericChannel ch = ((INumericChannel)xSourceChannel);
						XMin = ch.Minimum;
						XRange = ch.Maximum - XMin;
					}
					else
					{
						XMin = xMinimum;
						XRange = xMaximum - xMinimum;
					}
					break;
				default:
					XMin = xMinimum;
					XRange = xMaximum - xMinimum;
					break;
			}

			switch (yRangeSource)
			{
				case YRangeSources.LeftScale:
					YMin = Scales[(int)ScaleSides.Left].Minimum;
					YRange = Scales[(int)ScaleSides.Left].Maximum - YMin;
					break;
				case YRangeSources.RightScale:
					YMin = Scales[(int)ScaleSides.Right].Minimum;
					YRange = Scales[(int)ScaleSides.Right].Maximum - YMin;
					break;
				case YRangeSources.Source:
					if (ySourceChannel is INumericChannel)
					{
						INumericChannel ch = ((INumericChannel)ySourceChannel);
						YMin = ch.Minimum;
						YRange = ch.Maximum - YMin;
					}
					else
					{
						YMin = yMinimum;
						YRange = yMaximum - yMinimum;
					}
					break;
				default:
					YMin = yMinimum;
					YRange = yMaximum - yMinimum;
					break;
			}
		}

		protected internal void Recalculate()
		{
			if (!storage)
			{
				// The conditional applies to the whole || test. For example, persistTime 5000
				// gives 5000/1000 = 5, which is not above 20, so segments last 5000/20 = 250 ms.
				// persistTime 30000 or 0 gives 1000 ms.
				timePerSegment = persistTime/MAX_SEGMENTS > MIN_SEGMENTS ||
					persistTime == 0 ? MAX_SEGMENTS : persistTime/MIN_SEGMENTS;

				if (points != null)
				{
					// When the oldest segment starts at the default point (0,0), the trace is
					// hard-cleared.
					if (points[segments[oldestSegment].startPt].Equals(new Point()))
						Clear(true);
				}
			}
		}

		/// <summary>
		/// Has effect only when the current segment has at least two points. Otherwise the segment
		/// is just recoloured and un-flagged, so empty or single-point segments are reused.
		/// </summary>
		private void StartNewSegment(ref bool RefreshGraph, ref bool EraseTraces)
		{
			if (segments[currentSegment].noOfPts > 1)
			{
				// Wraps one slot early, so the copied join point and the next sample both fit
				// before MAX_POINTS.
				if (nextPoint >= MAX_POINTS - 1)
					nextPoint = 0;


				// Looks up to two slots ahead for collision with the oldest segment's data. On
				// exact contact the oldest segment is dropped at once; nearer than that, it is
				// flagged for erase.
				if (nextPoint == oldestPoint ||
					nextPoint+1 == oldestPoint ||
					nextPoint+2 == oldestPoint)
				{
					if (currentSegment == oldestSegment)
					{
						Clear(true);
						RefreshGraph = true;
					}
					else
					{
						if (nextPoint == oldestPoint)
						{
							oldestSegment++;

							if (oldestSegment == MAX_SEGMENTS)
								oldestSegment = 0;	

							oldestPoint = segments[oldestSegment].startPt;
							RefreshGraph = true;
						}
						else
						{
							segments[oldestSegment].erase = true;
							EraseTraces = true;
						}
					}
				}
				// Duplicates the last point as the new segment's first point, so consecutive
				// segments draw as one continuous line.
				points[nextPoint] = points[currentPoint];
				currentPoint = nextPoint;
				nextPoint++;

				// When the segment ring is full, the slot about to become current is still the
				// oldest. That oldest segment is released first.
				if (oldestSegment == (currentSegment + 1) ||
					(oldestSegment == 0 && currentSegment == (MAX_SEGMENTS - 1)))
				{
					oldestSegment++;

					if (oldestSegment == MAX_SEGMENTS)
						oldestSegment = 0;	

					oldestPoint = segments[oldestSegment].startPt;
					RefreshGraph = true;
				}

				currentSegment++;

				if (currentSegment == MAX_SEGMENTS)
					currentSegment = 0;

				if (segments[currentSegment] == null)
					segments[currentSegment] = new Segment(lineColor);

				segments[currentSegment].noOfPts = 1;
				segments[currentSegment].startPt = currentPoint;
				segments[currentSegment].startTime = Environment.TickCount;
			}

			segments[currentSegment].color = lineColor;
			segments[currentSegment].erase = false;
		}

		/// <summary>
		/// Call with false before erasing, to keep the drawn position in lastInfo for Erase. Call
		/// with true to take Update's nextInfo as the position DrawPen paints.
		/// </summary>
		protected internal void ProgressDisplayInfo(bool MakeNextCurrent)
		{
			if (enabled && !storage)
			{
				if (MakeNextCurrent)
				{
					currentInfo.penStyle = nextInfo.penStyle;
					currentInfo.position = nextInfo.position;
				}
				else
				{
					lastInfo.penStyle = currentInfo.penStyle;
					lastInfo.position = currentInfo.position;
				}
			}
		}

		/// <summary>
		/// Any sender that is not the X channel updates Y. A channel bound to both axes therefore
		/// only drives X. Values that are not Values.Double arrive as null and become TypeMismatch.
		/// </summary>
		private void OnValueChanged(IChannel	sender, Value newValue)
		{
			if (sender.Equals(xSourceChannel))
				XValue = newValue as Values.Double;
			else
				YValue = newValue as Values.Double;
		}

		private void OnSourcePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// We don't require anything from this
		}

		/// <summary>
		/// Resolves the stored names to channels. Storage copies stay detached.
		/// </summary>
		public override void Connect()
		{
			if (!storage)
			{
				if (xSource != "")
					XSourceChannel = OnObjectSearch(xSource) as IChannel;
				if (ySource != "")
					YSourceChannel = OnObjectSearch(ySource) as IChannel;
			}
		}

		/// <summary>
		/// Goes through the property setters, so event handlers are removed from both channels.
		/// </summary>
		public override void Disconnect()
		{
			if (xSourceChannel != null)
				XSourceChannel = null;
			if (ySourceChannel != null)
				YSourceChannel = null;
		}
	}
}
