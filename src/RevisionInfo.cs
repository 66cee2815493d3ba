/*
 * Holds one revision's id, span, text, author, creation time, style, enabled flag and kind,
 * defaulting to insert.
 */
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace WriterApp
{
	sealed class RevisionInfo
	{
		public int id;
		public int start;
		public int length;
		public string text;
		public string author;
		public string createdAt;
		public int style;
		public bool enabled;
		public string kind = "insert";
	}
}
