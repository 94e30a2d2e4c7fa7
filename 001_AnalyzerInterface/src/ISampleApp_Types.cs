/*
 * Defines the order data model contract. IOrderDataModel groups the settings, spread, underlying,
 * validation and generated-data interfaces and raises events to place, clear and validate an
 * order. PlaceOrder and ClearOrder pass the ISpreadInfo directly, while ValidateOrder passes an
 * OnValidateEventArgs whose Cancel and ShowConfirmation a handler can set. The enums supply
 * calculation status, display choices, instrument kinds and side codes.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace AnalyzerInterface {
	#region Delegates

	public delegate void OnPlaceOrder(object sender, ISpreadInfo spread);

	public delegate void OnClearOrder(object sender, ISpreadInfo spread);

	public delegate void OnValidateOrder(object sender, OnValidateEventArgs e);

	#endregion

	#region Interfaces

	public interface IOrderDataModel {
		IOrderSettings OrderSettings { get; }
		ISpreadInfo Spread { get; set; }
		IUnderlyingSymbolInfo Underlying { get; }
		IValidation Validation { get; }
		IGeneratedData GeneratedInfo { get; }
		event OnPlaceOrder PlaceOrder;
		event OnClearOrder ClearOrder;
		event OnValidateOrder ValidateOrder;
	}
	#endregion

	#region Enums
	public enum CalcStatus {
		OK = 0,
		NotReliable = 1,
		Error = 2
	}

	/// <summary>
	/// Slow has the largest value and Fast the smallest; GetDescription shows only the word.
	/// </summary>
	public enum UpdateRate {
		[Description("Slow")]
		Slow = 3000,
		[Description("Medium")]
		Medium = 2000,
		[Description("Fast")]
		Fast =  1000
	}

	/// <summary>
	/// The display text comes from the description, not the value: n5, value 5, shows "10", and
	/// nALL, value 99, shows "ALL".
	/// </summary>
	public enum NumStrikes {
		[Description("10")]
		n5 = 5,
		[Description("20")]
		n10 = 10,
		[Description("30")]
		n15 = 15,
		[Description("40")]
		n20 = 20,
		[Description("50")]
		n25 = 25,
		[Description("ALL")]
		nALL = 99
	}

	public enum NumExpirations {
		[Description("2")]
		Two = 2,
		[Description("3")]
		Three = 3,
		[Description("4")]
		Four = 4,
		[Description("5")]
		Five = 5,
		[Description("6")]
		Six = 6,
		[Description("7")]
		Seven = 7,
		[Description("8")]
		Eight = 8,
		[Description("9")]
		Nine = 9,
		[Description("ALL")]
		ALL = 99
	}

	public enum GraphPositionsType {
		[Description("Theoretical and Real")]
		All = 0,
		[Description("Theoretical Only")]
		Theoretical = 1,
		[Description("Real Only")]
		Real = 2
	}

	/// <summary>
	/// Flags values combine bitwise, e.g. American | Weekly is 1 | 4 = 5, and Unknown is 0, the
	/// empty set.
	/// </summary>
	[Flags]
	public enum ExpirationStyle {
		Unknown = 0,
		American = 1,
		European = 2,
		Weekly = 4
	};

	public enum DataErrorType {
		etNoErrors,
		etDiagnostic,
		etInformational,
		etWarning,
		etSevere,
		etErrorLast 
	}

	public enum InstrumentType {
		Unknown = 0,
		
			Cash = 1,
		
			Stock = 2,
				
				Index = 3,
				
				Future = 4,
				
					StockOption = 5,
					IndexOption = 6,
					FutureOption = 7,
				StockLeap= 8,
				IndexLeap = 9,
				CurrOption= 10,
		Option = 11,
		ProLegOption = 12,
		TradeStationSpType = 13,
		NON = 14
	}

	public enum SpreadStatus
	{
		Unknown = -1,
		Theo = 0,
		Real = 1,
		Mixed = 3
	}

	#region Side
	public enum Side{
		/// <summary>
		/// XmlEnum makes XmlSerializer write the number text, e.g. Sell as "-1", instead of the
		/// member name.
		/// </summary>
		[XmlEnum("0")]
		NoSide = 0,
		[XmlEnum("1")]
		Buy = 1,
		[XmlEnum("-1")]
		Sell = -1,
		[XmlEnum("2")]
		Long = 2,
		[XmlEnum("-2")]
		Short = -2,
		[XmlEnum("-3")]
		Flat = -3,
		[XmlEnum("-4")]
		Cover = -4
	}
	#endregion

	#endregion
}
