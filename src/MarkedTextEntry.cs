/*
 * Pairs a text line with two integers, start and order.
 */
using System.Windows.Forms;

namespace WriterApp
{
	sealed class MarkedTextEntry
	{
		public int start, order;
		public string line;
	}
}
