/*
 * Defines the bindable contracts behind an order: settings lists and defaults, the spread with its
 * prices and legs, the underlying, validation flags and generated display data, plus a plain
 * account record. Every interface extends INotifyPropertyChanged so bound controls can refresh on
 * change. All but IGeneratedData also expose an ISynchronizeInvoke that a caller can use to
 * marshal work onto the thread that owns it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Xml.Serialization;

namespace AnalyzerInterface {
	#region Interfaces
	public interface IOrderSettings : INotifyPropertyChanged {
		/// <summary>
		/// BindingList raises ListChanged when items are added or removed, so bound lists of
		/// accounts, durations, order types and routes update without replacing the list.
		/// </summary>
		BindingList<AccountData> Accounts { get; set; }
		BindingList<string> Durations { get; set; }
		BindingList<string> OrderTypes { get; set; }
		BindingList<string> Routes { get; set; }
		string DefaultAccount { get; set; }
		string DefaultDuration { get; set; }
		string DefaultOrderType { get; set; }
		string DefaultRoute { get; set; }
		int DefaultQuantity { get; set; }
		bool Activate { get; set; }
		bool ShowAlias { get; set; }
		ISynchronizeInvoke Synchronize { get; set; }
		int QuantityIncrement { get; set; }
		double PriceInc { get; set; }
	}

	public interface ISpreadInfo : INotifyPropertyChanged {
		string Name { get; set; }
		double Bid { get; set; }
		double Ask { get; set; }
		double Mid { get; set; }
		double Last { get; set; }
		double BigPoint { get; set; }
		string Type { get; set; }
		double LimitPrice { get; set; }
		double MinMove { get; set; }
		short BaseCode { get; set; }
		double StopPrice { get; set; }
		string Route { get; set; }
		string Duration { get; set; }
		string Account { get; set; }
		int Quantity { get; set; }
		bool IsSingleLeg { get;}
		bool IsClosing { get; }
		int UnderlyingMoveImageIndex { get; set; }
		double UnderlyingMoveRequired { get; set; }
		double MaxReward { get; set; }
		double MaxRisk { get; set; }
		/// <summary>
		/// Legs is a BindingList, so adding or removing a leg raises ListChanged on the list,
		/// separate from PropertyChanged on the spread.
		/// </summary>
		BindingList<ILegInfo> Legs { get; set; }
		ISynchronizeInvoke Synchronize { get; set; }
	}


	public interface ILegInfo : INotifyPropertyChanged {
		string Symbol { get; set; }
		DateTime ExpirationDate { get; set; }
		double StrikePrice { get; set; }
		int PutOrCall { get; set; }
		string Action { get; set; }
		ISynchronizeInvoke Synchronize { get; set; }
		int Quantity { get; set; }
		bool IsOption { get; set; }
	}

	public interface IUnderlyingSymbolInfo : INotifyPropertyChanged {
		string Name { get; set; }
		double Last { get; set; }
		ISynchronizeInvoke Synchronize { get; set; }
	}

	public interface IValidation : INotifyPropertyChanged {
		bool LimitPrice { get; set; }
		bool StopPrice { get; set; }
		ISynchronizeInvoke Synchronize { get; set; }
	}

	public interface IGeneratedData : INotifyPropertyChanged {
		string BarTitle { get; }
		Color PlaceOrderColor1 { get; set; }
		Color PlaceOrderColor2 { get; set; }
		string OrderCreditOrDebit { get; }
		string LegsDesc { get; set; }
		double MinPrice { get; }
		/// <summary>
		/// Enable is the only method among these interfaces; every other member is a property.
		/// </summary>
		void Enable(bool bEnable);
	}
	#endregion

	#region Classes
	/// <summary>
	/// AccountData does not implement INotifyPropertyChanged, so changes to its properties raise no
	/// binding notifications.
	/// </summary>
	public class AccountData {
		public string Account { get; set; }
		public string Alias { get; set; }
		public bool ShowAlias { get; set; } 
	}
	#endregion
}
