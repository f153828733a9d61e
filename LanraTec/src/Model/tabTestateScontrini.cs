/*
 * Maps rows of the dbo.tabTestateScontrini table to objects for LINQ to SQL: an integer key and
 * four text fields prefixed RT_, all stored as NVarChar(50). Every setter raises PropertyChanging,
 * stores the value and raises PropertyChanged, but only when the new value differs ordinally from
 * the stored one.
 */
namespace Model
{
	using System;
	using System.ComponentModel;
	using System.Data.Linq.Mapping;

	[Table(Name="dbo.tabTestateScontrini")]
	public class tabTestateScontrini : INotifyPropertyChanging, INotifyPropertyChanged
	{
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		/// <summary>
		/// The key property is spelled idTestata with a lowercase i here. That spelling is also the
		/// name sent in PropertyChanged, so listeners must match it exactly.
		/// </summary>
		private int _idTestata;
		/// <summary>
		/// The date is held as text, so no format is enforced and any comparison or sort on it is
		/// by characters, not by date.
		/// </summary>
		private string _RT_DataScontrino;
		private string _RT_matricolaFiscale;
		/// <summary>
		/// Numeric-looking values kept as text sort as strings: "10" sorts before "9", so ordering
		/// by these columns does not follow numeric order.
		/// </summary>
		private string _RT_numChiusura;
		private string _RT_numScontrino;

		public tabTestateScontrini()
		{
		}

		[Column(Storage="_idTestata", DbType="Int NOT NULL", IsPrimaryKey=true)]
		public int idTestata
		{
			get { return this._idTestata; }
			// Not marked IsDbGenerated, so a new row keeps whatever key the caller assigns, 0 if
			// none.
			set { if ((this._idTestata != value)) { this.SendPropertyChanging(); this._idTestata = value; this.SendPropertyChanged("idTestata"); } }
		}

		[Column(Storage="_RT_DataScontrino", DbType="NVarChar(50)")]
		public string RT_DataScontrino
		{
			get { return this._RT_DataScontrino; }
			set { if ((this._RT_DataScontrino != value)) { this.SendPropertyChanging(); this._RT_DataScontrino = value; this.SendPropertyChanged("RT_DataScontrino"); } }
		}

		[Column(Storage="_RT_matricolaFiscale", DbType="NVarChar(50)")]
		public string RT_matricolaFiscale
		{
			get { return this._RT_matricolaFiscale; }
			set { if ((this._RT_matricolaFiscale != value)) { this.SendPropertyChanging(); this._RT_matricolaFiscale = value; this.SendPropertyChanged("RT_matricolaFiscale"); } }
		}

		[Column(Storage="_RT_numChiusura", DbType="NVarChar(50)")]
		public string RT_numChiusura
		{
			get { return this._RT_numChiusura; }
			set { if ((this._RT_numChiusura != value)) { this.SendPropertyChanging(); this._RT_numChiusura = value; this.SendPropertyChanged("RT_numChiusura"); } }
		}

		[Column(Storage="_RT_numScontrino", DbType="NVarChar(50)")]
		public string RT_numScontrino
		{
			get { return this._RT_numScontrino; }
			set { if ((this._RT_numScontrino != value)) { this.SendPropertyChanging(); this._RT_numScontrino = value; this.SendPropertyChanged("RT_numScontrino"); } }
		}

		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Called before each field write so a tracking DataContext can keep the original row
		/// state.
		/// </summary>
		protected virtual void SendPropertyChanging()
		{
			PropertyChangingEventHandler h = this.PropertyChanging;
			if ((h != null))
			{
				h(this, emptyChangingEventArgs);
			}
		}

		protected virtual void SendPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler h = this.PropertyChanged;
			if ((h != null))
			{
				h(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
