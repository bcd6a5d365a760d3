using System;
using System.Globalization;
using System.Text;

namespace FlexCel.Core
{
	/// <summary>
	/// An error raised by FlexCel.
	/// </summary>
	public class FlexCelException : Exception
	{
		public FlexCelException(string message) : base(message) { }
		public FlexCelException(string message, Exception inner) : base(message, inner) { }
	}

	/// <summary>
	/// Messages of the FlexCel errors.
	/// </summary>
	/// <summary>Texts FlexCel writes into what it draws.</summary>
	public enum FlxMessage
	{
		TxtSeries
	}

	public static class FlxMessages
	{
		/// <summary>
		/// Makes a message from the name of an error ("ErrInvalidRow" is "Invalid row") and its arguments.
		/// </summary>
		internal static string MessageFromName(string name, object[] args)
		{
			if (name.StartsWith("Err", StringComparison.Ordinal)) name = name.Substring(3);
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < name.Length; i++)
			{
				char c = name[i];
				if (c == '_') { sb.Append(' '); continue; }
				if (i > 0 && char.IsUpper(c) && char.IsLower(name[i - 1]))
				{
					sb.Append(' ');
					if (i + 1 < name.Length && char.IsLower(name[i + 1])) c = char.ToLowerInvariant(c);
				}
				sb.Append(c);
			}
			if (args != null && args.Length > 0)
			{
				sb.Append(':');
				foreach (object o in args) sb.Append(' ').Append(Convert.ToString(o, CultureInfo.InvariantCulture));
			}
			return sb.ToString();
		}

		public static string GetString(FlxErr err, params object[] args)
		{
			return MessageFromName(err.ToString(), args);
		}

		/// <summary>Text shown in a file, named after it with the prefix Txt.</summary>
		public static string GetString(FlxMessage msg)
		{
			return MessageFromName(msg.ToString().Substring(3), null);
		}

		public static void ThrowException(FlxErr err, params object[] args)
		{
			throw new FlexCelException(GetString(err, args));
		}

		public static void ThrowException(Exception inner, FlxErr err, params object[] args)
		{
			throw new FlexCelException(GetString(err, args), inner);
		}
	}
}
