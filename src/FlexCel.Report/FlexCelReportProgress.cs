namespace FlexCel.Report
{
	///<summary>
	/// Current progress of a <see cref="FlexCelReport"/>.
	///</summary>
	public class FlexCelReportProgress
	{
		/// <summary>
		/// Volatile so a thread polling progress sees the latest values. The three fields are
		/// written separately, with no lock, so a reader may see phase and sheet from different
		/// moments.
		/// </summary>
		private volatile FlexCelReportProgressPhase phase;
		private volatile int counter;
		private volatile int sheet;


		internal FlexCelReportProgress()
		{
			Clear();
		}

		/// <summary>
		/// Returns to the idle state: NotRunning, with counter and sheet at 0. The constructor
		/// relies on this for its initial values.
		/// </summary>
		internal void Clear()
		{
			phase = FlexCelReportProgressPhase.NotRunning;
			counter = 0;
			sheet = 0;
		}

		internal void SetPhase(FlexCelReportProgressPhase aPhase)
		{
			phase = aPhase;
		}

		internal void SetSheet(int aSheet)
		{
			sheet = aSheet;
		}
		
		///<summary>Current phase of the Report.</summary>
		public FlexCelReportProgressPhase Phase
		{
			get
			{
				return phase;
			}
		}

		///<summary>
		///Current step in the <see cref="Phase"/>.
		///</summary>
		public int Counter
		{
			get 
			{
				return counter;
			}
		}
		
		/// <summary>
		/// Index of the sheet currently running.
		/// </summary>
		public int Sheet
		{
			get
			{
				return sheet;
			}
		}
		
	}

	///<summary>
	/// Arguments passed when a report is generated.
	///</summary>
	public class GenerateEventArgs: System.EventArgs
	{
		private readonly FlexCel.Core.ExcelFile excelFile;

		///<summary>
		/// Initializes a new instance of the GenerateEventArgs class
		///</summary>
		///<param name="aExcelFile">Excel File that will be saved.</param>
		public GenerateEventArgs(FlexCel.Core.ExcelFile aExcelFile)
		{
			excelFile = aExcelFile;
		}

		///<summary>
		/// Gets the excel file that is about to be saved.
		///</summary>
		public FlexCel.Core.ExcelFile File
		{
			get
			{
				return excelFile;
			}
		}
	}

	///<summary>
	/// Arguments passed when image data is loaded.
	///</summary>
	public class GetImageDataEventArgs: System.EventArgs
	{
		/// <summary>
		/// Only the file is fixed after construction. A handler may replace the name, data and size
		/// through the setters.
		/// </summary>
		private readonly FlexCel.Core.ExcelFile excelFile;
		private string imageName;
		private byte[] data;
		private double height;
		private double width;

		///<summary>
		/// Initializes a new instance of the GetImageDataEventArgs class
		///</summary>
		///<param name="aExcelFile">Excel File that is being procesed.</param>
		///<param name="aImageName">Name of the image being loaded.</param>
		///<param name="aImageData">Data of the image being loaded.</param>
		///<param name="aHeight">Height of the image being loaded.</param>
		///<param name="aWidth">Width of the image being loaded.</param>
		public GetImageDataEventArgs(FlexCel.Core.ExcelFile aExcelFile, string aImageName, byte[] aImageData, double aHeight, double aWidth)
		{
			excelFile = aExcelFile;
			imageName = aImageName;
			// The array is kept by reference, not copied, so later changes to it by the caller
			// show through ImageData.
			data = aImageData;
			height = aHeight;
			width = aWidth;
		}

		///<summary>
		/// Gets the excel file that is being processed.
		///</summary>
		public FlexCel.Core.ExcelFile File
		{
			get
			{
				return excelFile;
			}
		}

		///<summary>
		/// Gets or sets the name of the image being processed.
		///</summary>
		public string ImageName
		{
			get
			{
				return imageName;
			}
			set
			{
				imageName = value;
			}
		}

		///<summary>
		/// Gets or sets the data of the image being processed.
		///</summary>
		public byte[] ImageData
		{
			get
			{
				return data;
			}
			set
			{
				data = value;
			}
		}
		
		///<summary>
		/// Gets or sets the height of the image being processed.
		///</summary>
		public double Height
		{
			get
			{
				return height;
			}
			set
			{
				height = value;
			}
		}

		///<summary>
		/// Gets or sets the width of the image being processed.
		///</summary>
		public double Width
		{
			get
			{
				return width;
			}
			set
			{
				width = value;
			}
		}

	}

	///<summary>
	/// Arguments passed when a file is included.
	///</summary>
	public class GetIncludeEventArgs: System.EventArgs
	{
		/// <summary>
		/// Only the file is fixed after construction. A handler may replace the file name and data
		/// through the setters.
		/// </summary>
		private readonly FlexCel.Core.ExcelFile excelFile;
		private byte[] data;
		private string fileName;

		///<summary>
		/// Initializes a new instance of the GetIncludeEventArgs class
		///</summary>
		///<param name="aExcelFile">Excel File that is being procesed.</param>
		///<param name="aFileName">Name of the file that is being included.</param>
		///<param name="aIncludeData">Data of the file that is being included.</param>
		public GetIncludeEventArgs(FlexCel.Core.ExcelFile aExcelFile, string aFileName, byte[] aIncludeData)
		{
			excelFile = aExcelFile;
			// The array is kept by reference, not copied, so later changes to it by the caller
			// show through IncludeData.
			data = aIncludeData;
			fileName = aFileName;
		}

		///<summary>
		/// Gets the excel file that is being processed.
		///</summary>
		public FlexCel.Core.ExcelFile File
		{
			get
			{
				return excelFile;
			}
		}

		///<summary>
		/// Gets or sets the name of the file being included.
		///</summary>
		public string FileName
		{
			get
			{
				return fileName;
			}
			set
			{
				fileName = value;
			}
		}

		///<summary>
		/// Gets or sets the data of the file that is being included.
		///</summary>
		public byte[] IncludeData
		{
			get
			{
				return data;
			}
			set
			{
				data = value;
			}
		}
	}

	/// <summary>
	/// Arguments passed when a user table is loaded.
	/// </summary>
	public class UserTableEventArgs: System.EventArgs
	{
		/// <summary>
		/// Both values are fixed at construction, so a handler can read but not change the table
		/// name or parameters.
		/// </summary>
		private readonly string tableName;
		private readonly string parameters;

		///<summary>
		/// Initializes a new instance of the UserTableEventArgs class.
		///</summary>
		///<param name="aTableName">Name of the table to load.</param>
		///<param name="aParameters">Parameters passed to the table.</param>
		public UserTableEventArgs(string aTableName, string aParameters)
		{
			tableName = aTableName;
			parameters = aParameters;
		}
		
		///<summary>
		///Name of the table being loaded.
		///</summary>
		public string TableName
		{
			get
			{
				return tableName;
			}
		}
		
		///<summary>
		/// Parameters passed to the user table function.
		///</summary>
		public string Parameters
		{
			get
			{
				return parameters;
			}
		}

	}

	/// <summary>
	/// Arguments passed when a table is loaded.
	/// </summary>
	public class LoadTableEventArgs: System.EventArgs
	{
		/// <summary>
		/// The table name is fixed at construction and exposed read-only.
		/// </summary>
		private readonly string tableName;

		///<summary>
		/// Initializes a new instance of the LoadTableEventArgs class.
		///</summary>
		///<param name="aTableName">Name of the table to load.</param>
		public LoadTableEventArgs(string aTableName)
		{
			tableName = aTableName;
		}
		
		///<summary>
		///Name of the table being loaded.
		///</summary>
		public string TableName
		{
			get
			{
				return tableName;
			}
		}

	}

}
