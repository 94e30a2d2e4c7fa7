/*
 * Declares enums for data sections, settlement time, expiry cycle, option kind and
 * implied-volatility status; none carry descriptions, so GetDescription returns their names.
 */
using AnalyzerInterface;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace AnalyzerInterface {
	#region Error management
	public enum SectionType 
	{
		pstAsset = 0 ,
		/// <summary>
		/// pstFirst shares 0 with pstAsset, so Enum.ToString and GetDescription on value 0 may
		/// return either name.
		/// </summary>
		pstFirst = 0 ,
		pstFuture = 1 ,
		pstOption = 2 ,
		pstSpread = 3 ,
		pstPosition = 4 ,
		pstPositionReal = 5 ,
		pstPositionRealSpreads = 6 ,
		pstLast = 7 ,
		pstUnknown = 8 ,
		pstAllSections = 9 ,
		pstQuote = 10
	}

	#endregion

	#region Pricing model

	public enum AmPmSettled {
		Unspecified = 0,
		AMSettled = 1,
		PMSettled = 2
	}

	public enum ExpiryType {
		NotApplicable = 0, // must be zero
		Weekly = 1,
		Monthly = 2,
		Quarterly = 3
	}

	public enum OptionType {
		/// <summary>
		/// Zero makes NoType the default of any OptionType field that is never assigned.
		/// </summary>
		NoType = 0, // must be zero
		Put = 1,
		Call = -1,
		Stock = -2
	}
	#endregion

	#region Enums
	public enum IVStatus
	{
		OK = 0,
		NE = 1,
		BISTfailure = 2,
		ZeroExtrinsicOTM_Vol0 = 3,
		ZeroExtrinsicITM_Parity = 4,
		CompressedExtrinsic_Parity = 5,
		IV_Greater_1500 = 6,
		Tiny_Vega_Vol0 = 7,
		NoConverge = 8
	}
	#endregion
}
