using System;
using Support;
namespace FlexCel.Core
{
	/// <summary>
	/// Represents an image or picture blip. This class is immutable.
	/// </summary>
	public class TBlip: IComparable
	{
		/// <summary>
		/// Every field is set once in the constructor. The array arguments are copied there, so
		/// later changes to the caller's arrays do not reach this blip.
		/// </summary>
		private readonly TBlipCompression FCompressionState;
		/// <summary>
		/// The compression state of the image.
		/// </summary>
		public TBlipCompression CompressionState
		{
			get{return FCompressionState;}
		}

		private readonly byte[] FPictureData;
		/// <summary>
		/// The data of the picture.
		/// </summary>
		public byte[] PictureData
		{
			get{return FPictureData;}
		}

		/// <summary>
		/// Returns the hyperlink array held by this blip, or null when none was given.
		/// </summary>
		internal string[] GetTags()
		{
			return FHyperlinks;
		}

		private readonly string FImageFileName;
		/// <summary>
		/// The file name used by the source format for the image. For example an HTML file
		/// with an image in the word 8+ format will return something like image0001.jpg
		/// </summary>
		public string ImageFileName
		{
			get{return FImageFileName;}
		}

		private readonly string FContentType;
		/// <summary>
		/// If the picture data is set, it returns the content type, normally something like
		/// image/jpeg, image/png.
		/// </summary>
		public string ContentType
		{
			get{return FContentType;}
		}

		private readonly string[] FHyperlinks;
		private readonly int FIndexMatch;

		/// <summary>
		/// Returns the value passed as aIndexMatch. The shorter constructors pass -1.
		/// </summary>
		internal int GetDpi()
		{
			return FIndexMatch;
		}

		/// <summary>
		/// Creates a new blip.
		/// </summary>
		/// <param name="aCompressionState">Represents the different out of bound ways to fill a blip.</param>
		/// <param name="aPictureData">The data of a compressed file.</param>
		/// <param name="aImageFileName">The name of the file where the data came from.</param>
		/// <param name="aContentType">If you pass a file, specify the type of the stored file. Consult the FlxContentType helper
		/// for the most popular formats.</param>
		public TBlip(TBlipCompression aCompressionState, byte[] aPictureData, string aImageFileName, string aContentType)
			:this(aCompressionState, aPictureData, aImageFileName, aContentType, null)
		{
		}

		internal TBlip(TBlipCompression aCompressionState, byte[] aPictureData, string aImageFileName, string aContentType, string[] aHyperlinks)
			:this(aCompressionState, aPictureData, aImageFileName, aContentType, aHyperlinks, -1)
		{
		}

		internal TBlip(TBlipCompression aCompressionState, byte[] aPictureData, string aImageFileName, string aContentType, string[] aHyperlinks, int aIndexMatch)
		{
			FCompressionState = aCompressionState;
			// A null picture is kept as null rather than replaced by an empty array.
			if (aPictureData != null)
				FPictureData = (byte[]) aPictureData.Clone();
			else
				FPictureData = null;
			FIndexMatch = aIndexMatch;
			FHyperlinks = null;
			// Null hyperlinks stay null, and InternalEquals keeps null distinct from an empty
			// array.
			if (aHyperlinks != null)
			{
				FHyperlinks = new string[aHyperlinks.Length];
				aHyperlinks.CopyTo(FHyperlinks, 0);
			}
			FImageFileName = aImageFileName;
			FContentType = aContentType;
		}

		internal TBlip Clone()
		{
			// Going through the constructor copies the picture and hyperlink arrays again, so the
			// clone shares no arrays with this instance.
			return new TBlip(CompressionState, PictureData, ImageFileName, ContentType, GetTags(), GetDpi());
		}

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public override bool Equals(object obj)
		{
			TBlip b = obj as TBlip;
			if (b == null) return false;

			// FIndexMatch takes no part in equality, ordering or the hash code, so blips that
			// differ only there count as equal.
			return (
				CompressionState == b.CompressionState &&
				SystemUtils.BytesEqual(FPictureData, b.FPictureData) &&
				FImageFileName == b.FImageFileName &&
				ContentType == b.ContentType &&
				InternalEquals(FHyperlinks, b.FHyperlinks));
		}

		private static bool InternalEquals(string[] a, string[] b)
		{
			// Null matches only null, so an empty array and null are not equal.
			if (a == null) return (b == null);
			if (b == null) return false;
			if (a.Length != b.Length) return false;
			for (int i = 0; i < a.Length; i++)
			{
				if (a[i] != b[i]) return false;
			}
			return true;
		}

		/// <summary>
		/// Compares two objects. See <see cref="IComparable"/> for details.
		/// </summary>
		public int CompareTo(object obj)
		{
			TBlip Tb = obj as TBlip;
			// Anything that is not a TBlip, null included, sorts after this instance.
			if (Tb == null) return -1;

			// Keys are compared in this order: compression state, picture bytes, file name,
			// content type, hyperlinks. The first difference decides.
			int res = CompressionState.CompareTo(Tb.CompressionState);
			if (res != 0) return res;

			res = SystemUtils.CompareByteArrays(FPictureData, Tb.FPictureData);
			if (res != 0) return res;

			res = string.Compare(FImageFileName, Tb.FImageFileName);
			if (res != 0) return res;

			res = string.Compare(FContentType, Tb.FContentType);
			if (res != 0) return res;
			
			res = SystemUtils.CompareGenericArrays<string>(FHyperlinks, Tb.FHyperlinks);
			if (res != 0) return res;

			return 0;
		}

		/// <summary>
		/// Serves as a hash function for this type.
		/// </summary>
		public override int GetHashCode()
		{
			// Hashes the same fields that Equals compares, so equal blips give equal hash codes.
			return HashCombiner.HashObjects(new object[] {
				CompressionState,
				PictureData,
				ImageFileName,
				ContentType,
				GetTags()
				});
		}
	}
}
