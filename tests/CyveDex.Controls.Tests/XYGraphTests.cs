/*
 * Checks XYGraph and XYTrace by plotting values through UpdateGraph and reading pixel colours
 * directly from the graph's internal buffer. Each test gets a fresh 101x101 black graph holding
 * one red trace with a blue pen and fading off. Plot sets the trace's X and Y and runs one update,
 * so checks do not wait for the timer. Dispose releases the graph and its timer.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using Xunit;

namespace CyveDex.Controls.Tests
{
	public class XYGraphTests : IDisposable
	{
		// A 101x101 graph over the default 0..100 scales puts value v at pixel v across and 100 - v down
		private XYGraph graph;
		private XYTrace trace;

		public XYGraphTests()
		{
			graph = new XYGraph();
			graph.Size = new Size(101, 101);
			graph.BackColor = Color.Black;
			trace = new XYTrace(Color.Red);
			trace.PenColor = Color.Blue;
			trace.Fade = false;
			graph.Traces.Add(trace);
		}

		public void Dispose()
		{
			graph.Dispose();
		}

		private void Plot(object X, object Y)
		{
			trace.XValue = X;
			trace.YValue = Y;
			graph.UpdateGraph();
		}

		private Color Pixel(int X, int Y)
		{
			// Example: Pixel(30, 10) reads buffer row 90.
			return graph.buffer.GetPixel(X, 100 - Y);
		}

		private void AssertPixel(Color Expected, int X, int Y)
		{
			Assert.Equal(Expected.ToArgb(), Pixel(X, Y).ToArgb());
		}

		[Fact]
		public void PlotsALineInLineColorWithThePenAtTheLatestPoint()
		{
			Plot(10d, 10d);
			Plot(50d, 10d);

			// The segment runs from (10,10) to (50,10). Its midpoint (30,10) is line colour, the
			// pen covers (50,10) and reaches (52,12), and (50,12) stays background.
			AssertPixel(Color.Red, 30, 10);
			AssertPixel(Color.Blue, 50, 10);
			AssertPixel(Color.Blue, 52, 12);
			AssertPixel(Color.Black, 50, 12);

			trace.PenVisible = false;
			graph.UpdateGraph();
			AssertPixel(Color.Black, 52, 12);
			AssertPixel(Color.Red, 30, 10);

			trace.LineVisible = false;
			graph.UpdateGraph();
			AssertPixel(Color.Black, 30, 10);

			trace.LineVisible = true;
			trace.PenVisible = true;
			// Disabling the trace removes both line and pen, even with both visible flags back on.
			trace.Enabled = false;
			graph.UpdateGraph();
			AssertPixel(Color.Black, 30, 10);
			AssertPixel(Color.Black, 52, 12);
		}

		/// <summary>
		/// Value 50 lands at 50 * 100 / maximum. The bottom scale's 200 gives 25 and the left
		/// scale's 250 gives 20; the top's 100 gives 50 and the right's 125 gives 40. The trace's
		/// own 500 and 62.5 give 10 and 80, and with no channel attached, Source lands where Self
		/// does.
		/// </summary>
		[Theory]
		[InlineData(XRangeSources.BottomScale, YRangeSources.LeftScale, 25, 20)]
		[InlineData(XRangeSources.TopScale, YRangeSources.RightScale, 50, 40)]
		[InlineData(XRangeSources.Self, YRangeSources.Self, 10, 80)]
		[InlineData(XRangeSources.Source, YRangeSources.Source, 10, 80)]
		public void PlacesValuesByTheirRangeSource(XRangeSources XSource, YRangeSources YSource, int X, int Y)
		{
			graph.BottomScale.Maximum = 200d;
			graph.LeftScale.Maximum = 250d;
			graph.TopScale.Maximum = 100d;
			graph.RightScale.Maximum = 125d;
			trace.XMaximum = 500d;
			trace.YMaximum = 62.5d;
			trace.XRangeSource = XSource;
			trace.YRangeSource = YSource;

			Plot(50d, 50d);

			AssertPixel(Color.Blue, X, Y);
		}

		[Fact]
		public void HidesThePenAndBreaksTheLineForValuesThatCannotBeShown()
		{
			Plot(10d, 10d);
			Plot(30d, 10d);
			// 150 is outside the 0 to 100 scale, so no segment is drawn to it, yet the earlier
			// segment remains.
			Plot(150d, 10d);
			AssertPixel(Color.Red, 30, 10);

			// After the off-scale point the line restarts: (30,30), between (30,10) and (30,50),
			// stays background, while (30,50) to (50,50) is drawn.
			Plot(30d, 50d);
			Plot(50d, 50d);
			AssertPixel(Color.Black, 30, 30);
			AssertPixel(Color.Red, 40, 50);

			// A string is not a number, so the pen hides (no blue at (52,52)) while the drawn line
			// stays.
			Plot("not a number", 50d);
			AssertPixel(Color.Red, 50, 50);
			AssertPixel(Color.Black, 52, 52);

			// The line restarts here too: nothing joins (50,50) to (50,90).
			Plot(50d, 90d);
			Plot(70d, 90d);
			AssertPixel(Color.Black, 50, 70);
			AssertPixel(Color.Red, 60, 90);
			AssertPixel(Color.Blue, 72, 92);
		}

		[Fact]
		public void ErasesTheLineSegmentBySegmentOncePersistTimeHasPassed()
		{
			// With 200 ms persistence, the first segment is about 250 ms old after the second
			// sleep and is erased. The second, about 100 ms old, stays.
			trace.PersistTime = 200;
			Plot(10d, 10d);
			Plot(50d, 10d);
			Thread.Sleep(150);
			Plot(50d, 50d);
			AssertPixel(Color.Red, 30, 10);

			Thread.Sleep(100);
			graph.UpdateGraph();

			AssertPixel(Color.Black, 30, 10);
			AssertPixel(Color.Red, 50, 30);
		}

		[Fact]
		public void FadesTheLineTowardsBackColor()
		{
			// Half of the 1000 ms persist time has passed, so the red line is partly faded toward
			// black: red lies between off and full, and green stays zero.
			trace.Fade = true;
			trace.PersistTime = 1000;
			Plot(10d, 10d);
			Plot(50d, 10d);
			Thread.Sleep(500);
			graph.UpdateGraph();

			Color c = Pixel(30, 10);
			Assert.InRange(c.R, 60, 230);
			Assert.Equal(0, c.G);
		}

		[Fact]
		public void FollowsChannelsFoundByNameUntilDisconnected()
		{
			TestChannel x = new TestChannel();
			TestChannel y = new TestChannel();
			XYTrace follower = new XYTrace(Color.Green);
			follower.PenColor = Color.Blue;
			follower.XRangeSource = XRangeSources.Source;
			follower.YRangeSource = YRangeSources.Source;
			follower.XSource = "x";
			follower.YSource = "y";
			// Names x and y resolve to the test channels; any other name resolves to null.
			graph.ObjectSearch += delegate(object sender, string name)
			{
				return name == "x" ? x : name == "y" ? (object)y : null;
			};
			graph.Traces.Add(follower);

			// On the -1 to 1 source range, 0.5 maps to pixel 75 and -0.5 maps to 25.
			x.Value = new Values.Double(0.5);
			y.Value = new Values.Double(-0.5);
			graph.UpdateGraph();
			AssertPixel(Color.Blue, 75, 25);

			// Once removed, the follower ignores channel changes; adding it again picks up the
			// channel's current value of 0.
			graph.Traces.Remove(follower);
			x.Value = new Values.Double(0d);
			Assert.Equal(0.5, ((Values.Double)follower.XValue).ToDouble());

			graph.Traces.Add(follower);
			Assert.Equal(0d, ((Values.Double)follower.XValue).ToDouble());
		}

		[Fact]
		public void LeavesMarksThatGoWithTheirSegments()
		{
			// SetMark is called at (10,10), and (7,13) lies within the square mark drawn there.
			trace.MarkStyle = PenStyles.Square;
			trace.PersistTime = 100;
			Plot(10d, 10d);
			trace.SetMark();
			Plot(50d, 10d);
			AssertPixel(Color.Blue, 7, 13);

			trace.ShowMarks = false;
			graph.UpdateGraph();
			AssertPixel(Color.Black, 7, 13);

			trace.ShowMarks = true;
			// After 300 ms the marked segment has outlived the 100 ms persist time, and its mark
			// goes with it.
			Thread.Sleep(300);
			Plot(50d, 50d);
			Plot(50d, 90d);
			AssertPixel(Color.Black, 7, 13);
		}

		[Fact]
		public void StoresADarkerCopyAndStartsTheLiveTraceAgain()
		{
			Plot(10d, 10d);
			Plot(50d, 10d);

			// The stored copy is drawn in ControlPaint.Dark of the line colour, and the live trace
			// starts over: nothing joins (50,10) to (50,50).
			graph.StoreTraces();
			Plot(50d, 50d);
			Plot(90d, 50d);

			AssertPixel(ControlPaint.Dark(Color.Red), 30, 10);
			AssertPixel(Color.Red, 70, 50);
			AssertPixel(Color.Black, 50, 30);

			// A copy taken after the point buffer has wrapped round
			trace.PersistTime = 0;
			trace.LineVisible = false;
			// With the line hidden, 11000 points alternate between 10 and 50 at height 70. The
			// copy stored afterwards must still show the segment through (30,70) in the darker
			// colour.
			for (int i = 0; i < 11000; i++)
			{
				if (i == 6000)
					Thread.Sleep(1100);
				Plot(i % 2 == 0 ? 10d : 50d, 70d);
			}
			trace.LineVisible = true;
			graph.StoreTraces();
			graph.UpdateGraph();
			AssertPixel(ControlPaint.Dark(Color.Red), 30, 70);
		}

		[Fact]
		public void RaisesPropertyChangedAndUnfoldsInAPropertyGrid()
		{
			XYTrace t = new XYTrace();
			string changed = null;
			t.PropertyChanged += delegate(object sender, PropertyChangedEventArgs e) { changed = e.PropertyName; };

			// The trace belongs to no graph, so only the test's handler sees the event. The
			// converter check confirms that LineColor is listed among the trace's expandable
			// properties.
			t.Width = 3;

			Assert.Equal("Width", changed);
			TypeConverter converter = TypeDescriptor.GetConverter(t);
			Assert.True(converter.GetPropertiesSupported());
			Assert.NotNull(converter.GetProperties(t)["LineColor"]);
		}
	}
}
