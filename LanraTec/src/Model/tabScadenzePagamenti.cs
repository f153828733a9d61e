/*
 * Maps rows of dbo.tabScadenzePagamenti to objects for LINQ to SQL, keyed by ID. Money columns are
 * held as decimal, Bit flags as Nullable<bool>, dates as Nullable<DateTime> and references as
 * Nullable<int>. ImportoPagamento is the only non-key column declared NOT NULL, so it is a plain
 * decimal and never null. Each setter raises PropertyChanging, stores the value and raises
 * PropertyChanged, and skips all three when the value is unchanged.
 */
namespace Model
{
	using System;
	using System.ComponentModel;
	using System.Data.Linq.Mapping;

	[Table(Name="dbo.tabScadenzePagamenti")]
	public class tabScadenzePagamenti : INotifyPropertyChanging, INotifyPropertyChanged
	{
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		private int _ID;
		/// <summary>
		/// isCliente and isFornitore are independent nullable flags; nothing here prevents both
		/// being true or both being null.
		/// </summary>
		private System.Nullable<bool> _isCliente;
		private System.Nullable<bool> _isFornitore;
		/// <summary>
		/// Not derived from ImportoPagato or ImportoPagamento; it changes only when assigned.
		/// </summary>
		private System.Nullable<bool> _SaldatoPagamento;
		private System.Nullable<System.DateTime> _dataAgg;
		private System.Nullable<System.DateTime> _DataPagamento;
		/// <summary>
		/// Starts at 0m in a new object, so an insert without an assignment writes 0 rather than
		/// failing on the NOT NULL column.
		/// </summary>
		private decimal _ImportoPagamento;
		private System.Nullable<decimal> _ImportoPagato;
		private System.Nullable<int> _IdPagamento;
		private System.Nullable<int> _IdPrimaNota;
		private System.Nullable<int> _IdTestata;
		private System.Nullable<int> _idTipologiaPagamento;
		private System.Nullable<int> _RifRiba;
		private string _UtenteUltimoAccesso;

		public tabScadenzePagamenti()
		{
		}

		[Column(Storage="_ID", DbType="Int NOT NULL", IsPrimaryKey=true)]
		public int ID
		{
			get { return this._ID; }
			set { if ((this._ID != value)) { this.SendPropertyChanging(); this._ID = value; this.SendPropertyChanged("ID"); } }
		}

		[Column(Storage="_isCliente", DbType="Bit")]
		public System.Nullable<bool> isCliente
		{
			get { return this._isCliente; }
			set { if ((this._isCliente != value)) { this.SendPropertyChanging(); this._isCliente = value; this.SendPropertyChanged("isCliente"); } }
		}

		[Column(Storage="_isFornitore", DbType="Bit")]
		public System.Nullable<bool> isFornitore
		{
			get { return this._isFornitore; }
			set { if ((this._isFornitore != value)) { this.SendPropertyChanging(); this._isFornitore = value; this.SendPropertyChanged("isFornitore"); } }
		}

		[Column(Storage="_SaldatoPagamento", DbType="Bit")]
		public System.Nullable<bool> SaldatoPagamento
		{
			get { return this._SaldatoPagamento; }
			set { if ((this._SaldatoPagamento != value)) { this.SendPropertyChanging(); this._SaldatoPagamento = value; this.SendPropertyChanged("SaldatoPagamento"); } }
		}

		/// <summary>
		/// DateTime comparison ignores Kind, so a local value and a UTC value with the same ticks
		/// count as equal and raise nothing.
		/// </summary>
		[Column(Storage="_dataAgg", DbType="DateTime")]
		public System.Nullable<System.DateTime> dataAgg
		{
			get { return this._dataAgg; }
			set { if ((this._dataAgg != value)) { this.SendPropertyChanging(); this._dataAgg = value; this.SendPropertyChanged("dataAgg"); } }
		}

		[Column(Storage="_DataPagamento", DbType="DateTime")]
		public System.Nullable<System.DateTime> DataPagamento
		{
			get { return this._DataPagamento; }
			set { if ((this._DataPagamento != value)) { this.SendPropertyChanging(); this._DataPagamento = value; this.SendPropertyChanged("DataPagamento"); } }
		}

		/// <summary>
		/// Money keeps four decimal places, so a decimal with more places is not stored exactly.
		/// Decimal equality ignores trailing zeros, so replacing 10.5m with 10.50m raises no
		/// events.
		/// </summary>
		[Column(Storage="_ImportoPagamento", DbType="Money NOT NULL")]
		public decimal ImportoPagamento
		{
			get { return this._ImportoPagamento; }
			set { if ((this._ImportoPagamento != value)) { this.SendPropertyChanging(); this._ImportoPagamento = value; this.SendPropertyChanged("ImportoPagamento"); } }
		}

		/// <summary>
		/// Null is distinct from 0m under the lifted comparison, so assigning 0m over null raises
		/// both events.
		/// </summary>
		[Column(Storage="_ImportoPagato", DbType="Money")]
		public System.Nullable<decimal> ImportoPagato
		{
			get { return this._ImportoPagato; }
			set { if ((this._ImportoPagato != value)) { this.SendPropertyChanging(); this._ImportoPagato = value; this.SendPropertyChanged("ImportoPagato"); } }
		}

		[Column(Storage="_IdPagamento", DbType="Int")]
		public System.Nullable<int> IdPagamento
		{
			get { return this._IdPagamento; }
			set { if ((this._IdPagamento != value)) { this.SendPropertyChanging(); this._IdPagamento = value; this.SendPropertyChanged("IdPagamento"); } }
		}

		[Column(Storage="_IdPrimaNota", DbType="Int")]
		public System.Nullable<int> IdPrimaNota
		{
			get { return this._IdPrimaNota; }
			set { if ((this._IdPrimaNota != value)) { this.SendPropertyChanging(); this._IdPrimaNota = value; this.SendPropertyChanged("IdPrimaNota"); } }
		}

		[Column(Storage="_IdTestata", DbType="Int")]
		public System.Nullable<int> IdTestata
		{
			get { return this._IdTestata; }
			set { if ((this._IdTestata != value)) { this.SendPropertyChanging(); this._IdTestata = value; this.SendPropertyChanged("IdTestata"); } }
		}

		[Column(Storage="_idTipologiaPagamento", DbType="Int")]
		public System.Nullable<int> idTipologiaPagamento
		{
			get { return this._idTipologiaPagamento; }
			set { if ((this._idTipologiaPagamento != value)) { this.SendPropertyChanging(); this._idTipologiaPagamento = value; this.SendPropertyChanged("idTipologiaPagamento"); } }
		}

		/// <summary>
		/// A plain nullable integer; this class does not look up or validate the row it may refer
		/// to.
		/// </summary>
		[Column(Storage="_RifRiba", DbType="Int")]
		public System.Nullable<int> RifRiba
		{
			get { return this._RifRiba; }
			set { if ((this._RifRiba != value)) { this.SendPropertyChanging(); this._RifRiba = value; this.SendPropertyChanged("RifRiba"); } }
		}

		/// <summary>
		/// Set only by callers; the setter does not record the current user or time itself.
		/// </summary>
		[Column(Storage="_UtenteUltimoAccesso", DbType="NVarChar(255)")]
		public string UtenteUltimoAccesso
		{
			get { return this._UtenteUltimoAccesso; }
			set { if ((this._UtenteUltimoAccesso != value)) { this.SendPropertyChanging(); this._UtenteUltimoAccesso = value; this.SendPropertyChanged("UtenteUltimoAccesso"); } }
		}

		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void SendPropertyChanging()
		{
			// The delegate is copied to a local before the null test, so the call cannot hit a
			// null left by a concurrent unsubscribe.
			PropertyChangingEventHandler h = this.PropertyChanging;
			if ((h != null))
			{
				h(this, emptyChangingEventArgs);
			}
		}

		/// <summary>
		/// Virtual, so a derived class can override how the named change is reported. Every setter
		/// calls it only after the field has been updated.
		/// </summary>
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
