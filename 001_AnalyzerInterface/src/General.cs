/*
 * Declares enums for study kind, pricing model, volatility sources, date ranges, chart kind and
 * slider ranges. Inside this namespace, Description resolves to the local DescriptionAttribute, so
 * Enums.GetDescription and EnumToStringUsingDescription show its text instead of the member name.
 */
using System.Xml.Serialization;
using System.ComponentModel;
namespace AnalyzerInterface {
	/// <summary>
	/// StudyType has no Description attributes, so GetDescription falls back to the member name,
	/// such as "Indicator".
	/// </summary>
	public enum StudyType {
		NoType = -1,
		Indicator = 2,
	}
	public enum PricingModelId {
		[Description("Black-Scholes")]
		BlackSholes = 0
	}

	public enum OptionVolatilityTypeId {
		[Description("Fixed")]
		Fixed = 0,
		[Description("Implied")]
		Implied = 1
	}
	public enum StockVolatilityTypeId {
		[Description("Fixed")]
		Fixed = 0,
		[Description("Historical")]
		Historical = 1
	}
	public enum DateRangeTypeId {
		[Description("Now - To Earliest Expiration")]
		ToEarliest = 0,
		[Description("Now - To Latest Expiration")]
		ToLatest = 1,
		[Description("Custom")]
		Custom = 2
	}
	/// <summary>
	/// PnL displays as "Value P&amp;L", while every other member's description matches its own
	/// name.
	/// </summary>
	public enum ChartTypeId {
		[Description("Value P&L")]
		PnL = 0,
		[Description("Delta")]
		Delta = 1,
		[Description("Theta")]
		Theta = 2,
		[Description("Gamma")]
		Gamma = 3,
		[Description("Vega")]
		Vega = 4, 
		[Description("Rho")]
		Rho = 5
	}
	public enum OptVolSliderRangeId {
		[Description("+/- 10% of Value")]
		PlusMinus10Percent = 0,
		[Description("+/- 50% of Value")]
		PlusMinus50Percent = 1,
		[Description("+/- 100% of Value")]
		PlusMinus100Percent = 2
	}
	public enum StockVolSliderRangeId {
		[Description("+/- 10% of Value")]
		PlusMinus10Percent = 0,
		[Description("+/- 50% of Value")]
		PlusMinus50Percent = 1,
		[Description("+/- 100% of Value")]
		PlusMinus100Percent = 2
	}

}
