// Stand-in for the framework's Display.Basic.Log: JLog (write-only log channels), Msg (message
// text for log entries and exceptions) and ObjectInfo (a field dump of an object).
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log {
	/// <summary>
	/// Assigning to a channel writes one entry: Error and NotImplemented go to standard error,
	/// Info, Trace and callbacks to System.Diagnostics.Trace. Values may be strings, exceptions,
	/// Msg objects or anything else (written through Msg).
	/// </summary>
	public static class JLog {
		public static object Error {
			set { Write(Console.Error, "ERROR", value); }
		}

		public static object NotImplemented {
			set { Write(Console.Error, "NOT IMPLEMENTED", value); }
		}

		public static object Info {
			set { Write(null, "INFO", value); }
		}

		public static object Trace {
			set { Write(null, "TRACE", value); }
		}

		/// <summary>
		/// Records that a change callback was delivered from source to the delegate's targets.
		/// </summary>
		public static void Callback(object source, Delegate callback, bool synchronous) {
			StringBuilder sb = new StringBuilder("callback from " + Utils.Id(source) + (synchronous ? " (sync)" : " (async)") + " to");
			if (callback == null) {
				sb.Append(" nobody");
			} else {
				foreach (Delegate d in callback.GetInvocationList()) {
					sb.Append(' ').Append(d.Target == null ? d.Method.DeclaringType.Name : Utils.Id(d.Target)).Append('.').Append(d.Method.Name);
				}
			}
			Write(null, "CALLBACK", sb.ToString());
		}

		static void Write(System.IO.TextWriter writer, string level, object value) {
			string text = value as string ?? new Msg(value).ToString();
			string line = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level + ": " + text;
			if (writer != null) {
				writer.WriteLine(line);
			} else {
				System.Diagnostics.Trace.WriteLine(line);
			}
		}
	}

	/// <summary>
	/// The text of a log entry built from an object: exceptions with their type, message, inner
	/// exceptions and stack, arrays and collections with their elements, other objects with their
	/// ToString.
	/// </summary>
	public class Msg {
		readonly string text;

		public Msg(object o) {
			text = Describe(o);
		}

		public Msg(string message, Exception e) {
			text = (message ?? "") + (e == null ? "" : "\n" + Describe(e));
		}

		/// <summary>
		/// One "name=value" item, e.g. Format("offset", 12) gives " offset=12".
		/// </summary>
		public static string Format(string name, object value) {
			return " " + name + "=" + Describe(value);
		}

		/// <summary>
		/// The current local date and time in the given .NET format.
		/// </summary>
		public static string Date(string format) {
			return DateTime.Now.ToString(format, CultureInfo.InvariantCulture);
		}

		static string Describe(object o) {
			if (o == null) {
				return "null";
			}
			if (o is string) {
				return (string)o;
			}
			Exception e = o as Exception;
			if (e != null) {
				StringBuilder sb = new StringBuilder();
				for (Exception x = e; x != null; x = x.InnerException) {
					if (x != e) {
						sb.Append("\ncaused by: ");
					}
					sb.Append(x.GetType().FullName).Append(": ").Append(x.Message);
				}
				if (e.StackTrace != null) {
					sb.Append('\n').Append(e.StackTrace);
				}
				return sb.ToString();
			}
			ICollection c = o as ICollection;
			if (c != null) {
				StringBuilder sb = new StringBuilder(o.GetType().Name).Append('[').Append(c.Count).Append("]{");
				int n = 0;
				foreach (object item in c) {
					if (n > 0) {
						sb.Append(", ");
					}
					if (n == 32) {
						sb.Append("...");
						break;
					}
					sb.Append(item == null ? "null" : item.ToString());
					n++;
				}
				return sb.Append('}').ToString();
			}
			return o.ToString();
		}

		public override string ToString() {
			return text;
		}
	}

	/// <summary>
	/// A readable dump of an object's instance fields, for ToString implementations. It does not
	/// call the object's own ToString, so it can be used inside one. Nested objects are dumped
	/// the same way up to a small depth, and objects already being dumped are not entered again.
	/// </summary>
	public static class ObjectInfo {
		[ThreadStatic] static ArrayList active;

		public static string ToString(object o) {
			if (o == null) {
				return "null";
			}
			if (active == null) {
				active = new ArrayList();
			}
			StringBuilder sb = new StringBuilder();
			Append(sb, o);
			return sb.ToString();
		}

		static void Append(StringBuilder sb, object o) {
			if (o == null) {
				sb.Append("null");
				return;
			}
			Type t = o.GetType();
			if (o is string || t.IsPrimitive || t.IsEnum || o is decimal || o is DateTime) {
				sb.Append(Convert.ToString(o, CultureInfo.InvariantCulture));
				return;
			}
			foreach (object a in active) {
				if (ReferenceEquals(a, o)) {
					sb.Append(t.Name).Append("@...");
					return;
				}
			}
			if (active.Count >= 3) {
				sb.Append(t.Name);
				return;
			}
			active.Add(o);
			try {
				ICollection c = o as ICollection;
				if (c != null) {
					sb.Append(t.Name).Append('[').Append(c.Count).Append("]{");
					int n = 0;
					foreach (object item in c) {
						if (n > 0) {
							sb.Append(", ");
						}
						if (n == 16) {
							sb.Append("...");
							break;
						}
						Append(sb, item);
						n++;
					}
					sb.Append('}');
					return;
				}
				if (t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal)) {
					sb.Append(o);
					return;
				}
				sb.Append(t.Name).Append('{');
				bool first = true;
				for (Type type = t; type != null && type != typeof(object); type = type.BaseType) {
					foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
						if (typeof(Delegate).IsAssignableFrom(f.FieldType)) {
							continue;
						}
						if (!first) {
							sb.Append(", ");
						}
						first = false;
						sb.Append(FieldName(f.Name)).Append('=');
						Append(sb, f.GetValue(o));
					}
				}
				sb.Append('}');
			} finally {
				active.RemoveAt(active.Count - 1);
			}
		}

		static string FieldName(string name) {
			// Auto-property backing fields are named "<Name>k__BackingField".
			if (name.StartsWith("<", StringComparison.Ordinal)) {
				int end = name.IndexOf('>');
				if (end > 1) {
					return name.Substring(1, end - 1);
				}
			}
			return name;
		}
	}
}
