/*
 * Provides static trace helpers that route text to one private sink. Line and Method pass their
 * text only while the enable flag is set, while Error and Exception pass it regardless of the
 * flag. Output is the one place text would be written, and its body is empty. Two helpers format
 * byte arrays as hex or as printable characters for messages.
 */
using System;
using System.Text;

using Android.OS;
using Android.Runtime;
using Android.Util;

namespace LANLAVIO.TIO
{
	public static class STTrace
	{
		#region Static public methods

		public static void SetTag(string tag)
		{
			_tag = tag;
		}

		public static void SetTraceEnable(bool enable)
		{
			_traceEnable = enable;
		}

		public static void Line(string message)
		{
			if (_traceEnable) {
				Output(message);
			}
		}

		public static void Method(string className, string methodName)
		{
			if (_traceEnable) {
				Output(className + "." + methodName);
			}
		}

		public static void Method(string className, string methodName, string message)
		{
			if (_traceEnable) {
				Output(className + "." + methodName + " " + message);
			}
		}

		public static void Error(string message)
		{
			Output("! " + message);
		}

		public static void Exception(System.Exception ex)
		{
			Java.Lang.Throwable throwable = ex as Java.Lang.Throwable;
			// Android-side throwables get their trace from Log.GetStackTraceString, and other
			// exceptions use the .NET StackTrace.
			string stackTrace = throwable != null ? Log.GetStackTraceString(throwable) : ex.StackTrace;
			Error("exception: " + ex.Message + "\n" + stackTrace);
		}

		public static string ByteArrayToHexDump(byte[] bytes)
		{
			StringBuilder sb = new StringBuilder();
			int i = 0;
			foreach( byte b in bytes )
			{
				// Each byte becomes two uppercase hex digits with no separator, and a newline
				// follows every 16th byte, so 20 bytes give one full line plus 4 bytes.
				sb.Append(string.Format("{0:X2}", b & 0xff));
				if( ((++i) % 16) == 0 ) { sb.Append("\n"); }
			}
			return sb.ToString();
		}

		public static string ByteArrayToString(byte[] bytes)
		{
			StringBuilder sb = new StringBuilder();
			foreach(byte b in bytes)
			{
				// Bytes 32 through 127 appear as their character and all others as '.', so {0x41,
				// 0x0A} gives "A.".
				if(b >= (byte)32 && b <= (byte)127)
					sb.Append((char)b);
				else
					sb.Append('.');
			}
			return sb.ToString();
		}

		#endregion

		#region Private methods

		private static void Output(string message)
		{
			// Disabled
		}

		private static string RemovePackageFromClassName(string className)
		{
			int index = className.LastIndexOf('.');
			if (index == -1) {
				return className;
			}
			else {
				// Only the text after the last dot is kept, so "a.b.C" gives "C".
				return className.Substring(index + 1);
			}
		}

		#endregion

		#region Member variables

		private static string _tag = "TerminIO";
		private static bool _traceEnable = true;

		#endregion
	}
}
