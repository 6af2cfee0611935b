/*
 * Runs a window with an XYGraph that shows two traces whose X and Y sources are four sine channels
 * looked up by name. The graph passes each source name to OnObjectSearch, which answers from the
 * channels table. A 20 ms timer moves every channel to the current tick time, so the traces can
 * follow them. Mark sets a mark on each live trace, and Store asks the graph to keep copies of the
 * traces.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

using CyveDex.Controls;

namespace XYGraphDemo
{
	/// <summary>
	/// An XYGraph with two traces following channels found by name
	/// </summary>
	public class DemoForm : Form
	{
		private XYGraph graph;
		private Hashtable channels;
		private Timer timer;

		public DemoForm()
		{
			Text = "XYGraph Demo";
			ClientSize = new Size(480, 400);

			channels = new Hashtable();
			// x1 = sin t and y1 = sin 2t trace a figure-eight Lissajous curve; the second pair, at
			// frequencies 3 and 2 with a 0.5 phase on X, draws a 3:2 figure.
			channels["x1"] = new FigureChannel(1.0, 0.0);
			channels["y1"] = new FigureChannel(2.0, 0.0);
			channels["x2"] = new FigureChannel(3.0, 0.5);
			channels["y2"] = new FigureChannel(2.0, 0.0);

			graph = new XYGraph();
			graph.Dock = DockStyle.Fill;
			graph.BackColor = Color.Black;
			graph.ObjectSearch += new ObjectSearchEventHandler(OnObjectSearch);
			AddTrace(Color.Lime, "x1", "y1", PenStyles.Circle);
			AddTrace(Color.Orange, "x2", "y2", PenStyles.Man);

			Button mark = new Button();
			mark.Text = "Mark";
			mark.Dock = DockStyle.Bottom;
			mark.Click += new EventHandler(OnMark);

			Button store = new Button();
			store.Text = "Store";
			store.Dock = DockStyle.Bottom;
			store.Click += new EventHandler(OnStore);

			// Docking is laid out from the last-added control back, so Store sits at the very
			// bottom, Mark sits above it, and the graph fills what remains.
			Controls.Add(graph);
			Controls.Add(mark);
			Controls.Add(store);

			timer = new Timer();
			timer.Interval = 20;
			timer.Tick += new EventHandler(OnTick);
			timer.Enabled = true;
		}

		private void AddTrace(Color LineColor, string XSource, string YSource, PenStyles PenStyle)
		{
			XYTrace trace = new XYTrace(LineColor);
			trace.XRangeSource = XRangeSources.Source;
			trace.YRangeSource = YRangeSources.Source;
			trace.XSource = XSource;
			trace.YSource = YSource;
			trace.PenStyle = PenStyle;
			trace.PenColor = Color.White;
			trace.Width = 2;
			graph.Traces.Add(trace);
		}

		private object OnObjectSearch(object sender, string name)
		{
			// An unknown name gives null from the Hashtable, which the search delegate takes as
			// "not found".
			return channels[name];
		}

		private void OnTick(object sender, EventArgs e)
		{
			// Environment.TickCount counts milliseconds, so this is seconds. Every channel gets
			// the same time, which keeps each trace's X and Y in step.
			double seconds = Environment.TickCount / 1000.0;

			foreach (FigureChannel channel in channels.Values)
				channel.Move(seconds);
		}

		private void OnMark(object sender, EventArgs e)
		{
			foreach (XYTrace trace in graph.Traces)
				trace.SetMark();
		}

		private void OnStore(object sender, EventArgs e)
		{
			graph.StoreTraces();
		}

		[STAThread]
		public static void Main()
		{
			Application.Run(new DemoForm());
		}
	}
}
