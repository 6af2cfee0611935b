/*
 * Draws the live traces and any stored copies into an off-screen bitmap, which OnPaint copies to
 * the screen. A 40 ms timer calls UpdateGraph. UpdateGraph lets every trace update against the
 * tick count, the client rectangle and the four scales, gathering through ref flags what must be
 * erased or redrawn. It then erases, draws the stored copies, and draws each live trace with its
 * pen. Adding a trace to Traces attaches it and removing or clearing detaches it; these changes
 * set refreshGraph, which seeds the next update's refresh flag.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;


namespace CyveDex.Controls
{
	/// <summary>
	/// XYGraph: a control that draws live XYTraces
	/// </summary>
	public class XYGraph : Control
	{
		private const int UPDATE_INTERVAL = 40;

		private XYTraceCollection traces;
		private ArrayList storedTraces;
		/// <summary>
		/// Indexed by ScaleSides cast to int, one entry per side.
		/// </summary>
		private Scale[] scales;
		private Timer timer;
		internal Bitmap buffer;
		private bool refreshGraph;

		private ObjectSearchEventHandler searchHdlr;
		private PropertyChangedEventHandler propertyHdlr;

		public event ObjectSearchEventHandler ObjectSearch;

		public XYGraph()
		{
			// With UserPaint and AllPaintingInWmPaint, the background is not erased separately
			// before the buffer is drawn, which avoids flicker.
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);

			traces = new XYTraceCollection(this);
			storedTraces = new ArrayList();
			scales = new Scale[4];

			for (int i = 0; i < scales.Length; ++i)
				scales[i] = new Scale();

			// Kept in fields so Attach and Detach add and remove the same handler instances.
			searchHdlr = new ObjectSearchEventHandler(OnTraceObjectSearch);
			propertyHdlr = new PropertyChangedEventHandler(OnTracePropertyChanged);

			timer = new Timer();
			timer.Interval = UPDATE_INTERVAL;
			timer.Tick += new EventHandler(OnTimerTick);
			timer.Enabled = true;
		}

		[
		Description("Gets the live Traces of the Graph"),
		Category("Graph")
		]
		public XYTraceCollection Traces
		{
			get { return traces; }
		}

		[
		Description("Gets the Scale on the left of the Graph"),
		Category("Graph")
		]
		public Scale LeftScale
		{
			get { return scales[(int)ScaleSides.Left]; }
		}

		[
		Description("Gets the Scale on the right of the Graph"),
		Category("Graph")
		]
		public Scale RightScale
		{
			get { return scales[(int)ScaleSides.Right]; }
		}

		[
		Description("Gets the Scale at the top of the Graph"),
		Category("Graph")
		]
		public Scale TopScale
		{
			get { return scales[(int)ScaleSides.Top]; }
		}

		[
		Description("Gets the Scale at the bottom of the Graph"),
		Category("Graph")
		]
		public Scale BottomScale
		{
			get { return scales[(int)ScaleSides.Bottom]; }
		}

		public void StoreTraces()
		{
			foreach (XYTrace trace in traces)
			{
				XYTrace copy;

				// Each live trace adds one copy per call. storedTraces is only ever added to here,
				// so repeated Store clicks accumulate copies.
				trace.CopyToStorage(out copy);
				copy.SetStorage();
				storedTraces.Add(copy);
			}
			refreshGraph = true;
		}

		internal void Attach(XYTrace Trace)
		{
			// Handlers are hooked before Connect, so any name lookup the trace makes while
			// connecting already reaches the graph's ObjectSearch.
			Trace.PropertyChanged += propertyHdlr;
			Trace.ObjectSearch += searchHdlr;
			Trace.Recalculate();
			Trace.Connect();
			refreshGraph = true;
		}

		internal void Detach(XYTrace Trace)
		{
			Trace.PropertyChanged -= propertyHdlr;
			Trace.ObjectSearch -= searchHdlr;
			Trace.Disconnect();
			refreshGraph = true;
		}

		/// <summary>
		/// Forwards a trace's name lookup to the graph's own subscribers, with the graph as sender;
		/// with no subscribers the name resolves to null.
		/// </summary>
		private object OnTraceObjectSearch(object sender, string name)
		{
			if (ObjectSearch == null)
				return null;

			return ObjectSearch(this, name);
		}

		private void OnTracePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// A PersistTime change makes the trace recalculate, and every property change forces a
			// refresh on the next update.
			if (e.PropertyName == "PersistTime")
				((XYTrace)sender).Recalculate();

			refreshGraph = true;
		}

		private void OnTimerTick(object sender, EventArgs e)
		{
			UpdateGraph();
		}

		internal void UpdateGraph()
		{
			bool eraseTraces = false, drawTraces = false, erasePens = false, drawPens = false;
			bool refresh = refreshGraph;
			Rectangle paperRect = ClientRectangle;

			// A zero-size client area, such as a minimized window, skips the update before
			// refreshGraph is reset, so a pending redraw is not lost.
			if (paperRect.Width < 1 || paperRect.Height < 1)
				return;

			refreshGraph = false;

			// The flags start false, and any trace may set them. Because every trace's Erase then
			// receives the same flags, one trace's need to erase applies to all of them.
			foreach (XYTrace trace in traces)
				trace.Update(Environment.TickCount, paperRect, scales,
					ref eraseTraces, ref drawTraces, ref erasePens, ref drawPens, ref refresh);

			// A new bitmap starts transparent, so a size change also forces refresh to clear it to
			// BackColor before drawing.
			if (buffer == null || buffer.Size != paperRect.Size)
			{
				if (buffer != null)
					buffer.Dispose();

				buffer = new Bitmap(paperRect.Width, paperRect.Height);
				refresh = true;
			}

			using (Graphics g = Graphics.FromImage(buffer))
			{
				if (refresh)
					g.Clear(BackColor);

				foreach (XYTrace trace in traces)
				{
					trace.ProgressDisplayInfo(false);
					trace.Erase(g, erasePens, eraseTraces, BackColor);
					trace.ProgressDisplayInfo(true);
				}

				// Stored copies are drawn after erasing and before the live traces, so live lines
				// and pens paint over them.
				foreach (XYTrace copy in storedTraces)
					copy.Draw(g, BackColor);

				foreach (XYTrace trace in traces)
				{
					trace.Draw(g, BackColor);
					trace.DrawPen(g);
				}
			}
			// Queues a repaint; OnPaint then copies the finished buffer to the top-left corner.
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if (buffer != null)
				e.Graphics.DrawImage(buffer, 0, 0);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				timer.Dispose();
				// Clearing detaches each trace through the collection's OnClear, which disconnects
				// it from its sources.
				traces.Clear();

				if (buffer != null)
					buffer.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
