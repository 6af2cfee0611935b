/*
 * Keeps the graph's live traces and reports every change to the owning graph: an insert attaches
 * the trace, a removal detaches it, and Clear detaches each trace.
 */
using System.Collections;


namespace CyveDex.Controls
{
	/// <summary>
	/// XYTraceCollection: the live traces of an XYGraph
	/// </summary>
	public class XYTraceCollection : CollectionBase
	{
		private XYGraph graph;

		internal XYTraceCollection(XYGraph Graph)
		{
			graph = Graph;
		}

		public XYTrace this[int Index]
		{
			get { return (XYTrace)List[Index]; }
		}

		public int Add(XYTrace Trace)
		{
			return List.Add(Trace);
		}

		public void Remove(XYTrace Trace)
		{
			List.Remove(Trace);
		}

		protected override void OnInsertComplete(int index, object value)
		{
			graph.Attach((XYTrace)value);
		}

		protected override void OnRemoveComplete(int index, object value)
		{
			graph.Detach((XYTrace)value);
		}

		protected override void OnClear()
		{
			// CollectionBase calls OnClear before emptying the list, so InnerList still holds the
			// traces to detach.
			foreach (XYTrace trace in InnerList)
				graph.Detach(trace);
		}
	}
}
