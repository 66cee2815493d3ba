/*
 * Reads character formatting from a RichTextBox through the control's OLE text object model, using
 * late-bound COM calls. TryRead reports the style, font name and size of one character.
 * TryReadRange fills parallel per-character arrays for a span, expanding each query to the run of
 * identical formatting so that a run is read only once. Both ask the control for its OLE
 * interface, take ranges and fonts from it, and release the COM objects in finally blocks; any
 * failure returns false.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WriterApp
{
	static class RichTextFormatProbe
	{
		const int EmGetOleInterface = 0x043c;
		const int TomUndefined = -9999999;
		const int TomCharFormat = 13;

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, out IntPtr lParam);

		/// <summary>
		/// Invokes a member by name through reflection with invariant culture; a missing member or
		/// a COM error throws, and the callers catch it.
		/// </summary>
		static object Get(object target, string name, System.Reflection.BindingFlags flags, params object[] arguments)
		{
			return target.GetType().InvokeMember(name, flags, null, target, arguments, CultureInfo.InvariantCulture);
		}

		internal static bool TryRead(RichTextBox box, int position, out System.Drawing.FontStyle style, out string name, out float size)
		{
			style = System.Drawing.FontStyle.Regular;
			name = null;
			size = 0;
			// Nothing is read without a created window handle or for a position outside the text;
			// the out values then keep their defaults.
			if (box == null || !box.IsHandleCreated || position < 0 || position >= box.TextLength) return false;

			IntPtr oleObject = IntPtr.Zero;
			object richEditOle = null, range = null, font = null;
			try
			{
				// The returned interface pointer carries a reference that the finally block
				// releases.
				SendMessage(box.Handle, EmGetOleInterface, IntPtr.Zero, out oleObject);
				if (oleObject == IntPtr.Zero) return false;

				richEditOle = Marshal.GetObjectForIUnknown(oleObject);
				range = Get(richEditOle, "Range", System.Reflection.BindingFlags.InvokeMethod, position, position + 1);
				font = Get(range, "Font", System.Reflection.BindingFlags.GetProperty);

				// Only -1 sets a style; 0 and the undefined value leave it off.
				if (Convert.ToInt32(Get(font, "Bold", System.Reflection.BindingFlags.GetProperty)) == -1) style |= System.Drawing.FontStyle.Bold;
				if (Convert.ToInt32(Get(font, "Italic", System.Reflection.BindingFlags.GetProperty)) == -1) style |= System.Drawing.FontStyle.Italic;
				int underline = Convert.ToInt32(Get(font, "Underline", System.Reflection.BindingFlags.GetProperty));
				// Underline holds a kind rather than a flag, so any nonzero value other than
				// undefined counts.
				if (underline != 0 && underline != TomUndefined) style |= System.Drawing.FontStyle.Underline;
				if (Convert.ToInt32(Get(font, "StrikeThrough", System.Reflection.BindingFlags.GetProperty)) == -1) style |= System.Drawing.FontStyle.Strikeout;
				name = Get(font, "Name", System.Reflection.BindingFlags.GetProperty) as string;
				size = Convert.ToSingle(Get(font, "Size", System.Reflection.BindingFlags.GetProperty), CultureInfo.InvariantCulture);
				return true;
			}
			catch { return false; }
			finally
			{
				if (font != null && Marshal.IsComObject(font)) Marshal.ReleaseComObject(font);
				if (range != null && Marshal.IsComObject(range)) Marshal.ReleaseComObject(range);
				if (oleObject != IntPtr.Zero) Marshal.Release(oleObject);
			}
		}

		internal static bool TryReadRange(RichTextBox box, int start, int end, out System.Drawing.FontStyle[] styles,
			out string[] names, out float[] sizes)
		{
			styles = null;
			names = null;
			sizes = null;
			if (box == null || !box.IsHandleCreated) return false;
			// The span is clamped to the text: start -3 and end 10 on six characters read
			// positions 0 to 5, and an empty span returns false with null arrays.
			start = Math.Max(0, start);
			end = Math.Min(box.TextLength, end);
			if (end <= start) return false;
			styles = new System.Drawing.FontStyle[end - start];
			names = new string[end - start];
			sizes = new float[end - start];
			IntPtr oleObject = IntPtr.Zero;
			// Records the start of a run whose expanded read gave mixed or missing values, so that
			// position is read again without expanding, one character at a time.
			int lastExpandedStart = -1;
			try
			{
				SendMessage(box.Handle, EmGetOleInterface, IntPtr.Zero, out oleObject);
				if (oleObject == IntPtr.Zero) return false;
				object richEditOle = Marshal.GetObjectForIUnknown(oleObject);
				for (int position = start; position < end; )
				{
					object range = null, font = null;
					int nextPosition = position + 1;
					try
					{
						range = Get(richEditOle, "Range", System.Reflection.BindingFlags.InvokeMethod, position, position + 1);
						if (position != lastExpandedStart)
						{
							try
							{
								Get(range, "Expand", System.Reflection.BindingFlags.InvokeMethod, TomCharFormat);
								// Expand grows the range over the run of identical character
								// formatting, and the next position is kept between position + 1
								// and end, so a run ending at 12 with end 10 fills only up to 10.
								nextPosition = Math.Max(position + 1, Math.Min(end, Convert.ToInt32(Get(range, "End", System.Reflection.BindingFlags.GetProperty))));
							}
							catch { nextPosition = position + 1; }
						}
						font = Get(range, "Font", System.Reflection.BindingFlags.GetProperty);
						int bold = Convert.ToInt32(Get(font, "Bold", System.Reflection.BindingFlags.GetProperty));
						int italic = Convert.ToInt32(Get(font, "Italic", System.Reflection.BindingFlags.GetProperty));
						int underline = Convert.ToInt32(Get(font, "Underline", System.Reflection.BindingFlags.GetProperty));
						int strikeThrough = Convert.ToInt32(Get(font, "StrikeThrough", System.Reflection.BindingFlags.GetProperty));
						string name = Get(font, "Name", System.Reflection.BindingFlags.GetProperty) as string;
						float size = Convert.ToSingle(Get(font, "Size", System.Reflection.BindingFlags.GetProperty), CultureInfo.InvariantCulture);
						// A multi-character run with an empty name, a non-positive size or an
						// undefined style is rejected, and the same position is retried as a
						// single character.
						if (nextPosition > position + 1 && (string.IsNullOrEmpty(name) || size <= 0 || bold == TomUndefined || italic == TomUndefined || underline == TomUndefined || strikeThrough == TomUndefined))
						{
							lastExpandedStart = position;
							continue;
						}
						System.Drawing.FontStyle style = System.Drawing.FontStyle.Regular;
						if (bold == -1) style |= System.Drawing.FontStyle.Bold;
						if (italic == -1) style |= System.Drawing.FontStyle.Italic;
						if (underline != 0 && underline != TomUndefined) style |= System.Drawing.FontStyle.Underline;
						if (strikeThrough == -1) style |= System.Drawing.FontStyle.Strikeout;
						// Every character of the accepted run gets the same style, name and size.
						for (int i = position; i < nextPosition; i++)
						{
							styles[i - start] = style;
							names[i - start] = name;
							sizes[i - start] = size;
						}
						position = nextPosition;
					}
					finally
					{
						if (font != null && Marshal.IsComObject(font)) Marshal.ReleaseComObject(font);
						if (range != null && Marshal.IsComObject(range)) Marshal.ReleaseComObject(range);
					}
				}
				return true;
			}
			catch { return false; }
			finally { if (oleObject != IntPtr.Zero) Marshal.Release(oleObject); }
		}
	}
}
