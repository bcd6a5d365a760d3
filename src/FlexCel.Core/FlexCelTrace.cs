/*
 * Non-fatal problems are carried as error objects and handed to whoever listens on FlexCelTrace.
 * TFlexCelErrorInfo holds the error kind and message, and each subclass adds the details of its
 * kind, such as a file or font name. FlexCelTrace.Write passes each error to the OnError handlers,
 * but only while Enabled is true. A caller can check IsTracing first and skip building an error
 * object nobody would receive.
 */
using System;
using System.Drawing;

namespace FlexCel.Core
{
	/// <summary>
	/// Kinds of the non fatal errors FlexCel reports through FlexCelTrace.
	/// </summary>
	public enum TFlexCelErrorType
	{
		/// <summary>
		/// These members have no explicit values, so they number from 0 in declaration order;
		/// reordering or inserting members changes the numbers of the ones after them.
		/// </summary>
		RecoveryInvalidFormulaTokens,
		RecoveryInvalidName,
		XlsTooManyPageBreaks,
		PdfFontNotFound,
		PdfFauxBoldOrItalics,
		HtmlSaveSharingViolation
	}

	/// <summary>
	/// A non fatal error: FlexCel goes on, and tells the listeners of FlexCelTrace.
	/// </summary>
	public class TFlexCelErrorInfo
	{
		/// <summary>
		/// Both fields are readonly and set only in the constructor, so an error's kind and message
		/// can't change after it is created.
		/// </summary>
		private readonly TFlexCelErrorType FErrorType;
		private readonly string FMessage;

		public TFlexCelErrorInfo(TFlexCelErrorType aErrorType, string aMessage)
		{
			FErrorType = aErrorType;
			FMessage = aMessage;
		}

		public TFlexCelErrorType ErrorType { get { return FErrorType; } }
		public string Message { get { return FMessage; } }
	}

	public class TRecoveryInvalidFormulaTokens : TFlexCelErrorInfo
	{
		/// <summary>
		/// Each subclass passes its own fixed kind to the base constructor, so a handler can switch
		/// on ErrorType and then cast to the matching subclass.
		/// </summary>
		public TRecoveryInvalidFormulaTokens(string aMessage, string aFileName) : base(TFlexCelErrorType.RecoveryInvalidFormulaTokens, aMessage) { FileName = aFileName; }
		public string FileName { get; private set; }
	}

	public class TRecoveryInvalidNameError : TFlexCelErrorInfo
	{
		public TRecoveryInvalidNameError(string aMessage, string aFileName, int aNameIndex, string aReason) : base(TFlexCelErrorType.RecoveryInvalidName, aMessage)
		{
			FileName = aFileName;
			NameIndex = aNameIndex;
			Reason = aReason;
		}
		public string FileName { get; private set; }
		public int NameIndex { get; private set; }
		public string Reason { get; private set; }
	}

	public class TXlsTooManyPageBreaksError : TFlexCelErrorInfo
	{
		public TXlsTooManyPageBreaksError(string aMessage, string aFileName) : base(TFlexCelErrorType.XlsTooManyPageBreaks, aMessage) { FileName = aFileName; }
		public string FileName { get; private set; }
	}

	public class TPdfFontNotFoundError : TFlexCelErrorInfo
	{
		public TPdfFontNotFoundError(string aMessage, string aFontName, string aReplacementFont) : base(TFlexCelErrorType.PdfFontNotFound, aMessage)
		{
			FontName = aFontName;
			ReplacementFont = aReplacementFont;
		}
		public string FontName { get; private set; }
		public string ReplacementFont { get; private set; }
	}

	public class TPdfFauxBoldOrItalicsError : TFlexCelErrorInfo
	{
		public TPdfFauxBoldOrItalicsError(string aMessage, string aFontName, FontStyle aFauxStyle) : base(TFlexCelErrorType.PdfFauxBoldOrItalics, aMessage)
		{
			FontName = aFontName;
			FauxStyle = aFauxStyle;
		}
		public string FontName { get; private set; }
		public FontStyle FauxStyle { get; private set; }
	}

	public class THtmlSaveSharingViolationError : TFlexCelErrorInfo
	{
		public THtmlSaveSharingViolationError(string aMessage, string aFileName) : base(TFlexCelErrorType.HtmlSaveSharingViolation, aMessage) { FileName = aFileName; }
		public string FileName { get; private set; }
	}

	public delegate void FlexCelErrorEventHandler(TFlexCelErrorInfo e);

	/// <summary>
	/// Where FlexCel tells the non fatal errors it finds (a font that isn't there, a damaged name it skipped...).
	/// </summary>
	public static class FlexCelTrace
	{
		/// <summary>When false, the errors aren't reported.</summary>
		public static bool Enabled = true;

		/// <summary>Called for each error reported.</summary>
		public static event FlexCelErrorEventHandler OnError;

		/// <summary>True when an error would reach somebody.</summary>
		public static bool IsTracing()
		{
			// Both conditions are needed: with Enabled true but no handler subscribed, this is
			// false.
			return Enabled && OnError != null;
		}

		internal static bool IsTracingEnabled()
		{
			return IsTracing();
		}

		public static void Write(TFlexCelErrorInfo e)
		{
			// Write checks Enabled itself, so calling it without first checking IsTracing is
			// harmless.
			if (!Enabled) return;
			// The handler is copied to a local so that unsubscribing on another thread between the
			// null check and the call can't leave a null delegate to invoke.
			FlexCelErrorEventHandler handler = OnError;
			if (handler != null) handler(e);
		}
	}
}
