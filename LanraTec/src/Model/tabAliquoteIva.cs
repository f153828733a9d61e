/*
 * Maps a row of dbo.tabAliquoteIva for LINQ to SQL, keyed by the string Codice, with a nullable
 * float rate, a nullable integer type id and two text columns. Every setter compares with its
 * backing field and, on a difference, raises PropertyChanging, assigns, then raises
 * PropertyChanged with its own property name. Listeners therefore see the old value during the
 * first event and the new one during the second.
 */
namespace Model
{
	using System;
	using System.ComponentModel;
	using System.Data.Linq.Mapping;

	[Table(Name="dbo.tabAliquoteIva")]
	public class tabAliquoteIva : INotifyPropertyChanging, INotifyPropertyChanged
	{
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		private string _Codice;
		private System.Nullable<double> _AliquotaIva;
		private System.Nullable<int> _IdTipoAliquota;
		private string _Descrizione;
		private string _Natura;

		public tabAliquoteIva()
		{
		}

		[Column(Storage="_Codice", DbType="NVarChar(50) NOT NULL", IsPrimaryKey=true)]
		public string Codice
		{
			get { return this._Codice; }
			set { if ((this._Codice != value)) { this.SendPropertyChanging(); this._Codice = value; this.SendPropertyChanged("Codice"); } }
		}

		[Column(Storage="_AliquotaIva", DbType="Float")]
		public System.Nullable<double> AliquotaIva
		{
			get { return this._AliquotaIva; }
			// NaN never equals itself, so this lifted comparison counts NaN over NaN as a change
			// and raises both events every time, while 0.22 over 0.22 raises none.
			set { if ((this._AliquotaIva != value)) { this.SendPropertyChanging(); this._AliquotaIva = value; this.SendPropertyChanged("AliquotaIva"); } }
		}

		[Column(Storage="_IdTipoAliquota", DbType="Int")]
		public System.Nullable<int> IdTipoAliquota
		{
			get { return this._IdTipoAliquota; }
			set { if ((this._IdTipoAliquota != value)) { this.SendPropertyChanging(); this._IdTipoAliquota = value; this.SendPropertyChanged("IdTipoAliquota"); } }
		}

		[Column(Storage="_Descrizione", DbType="NVarChar(4000)")]
		public string Descrizione
		{
			get { return this._Descrizione; }
			set { if ((this._Descrizione != value)) { this.SendPropertyChanging(); this._Descrizione = value; this.SendPropertyChanged("Descrizione"); } }
		}

		[Column(Storage="_Natura", DbType="NVarChar(50)")]
		public string Natura
		{
			get { return this._Natura; }
			set { if ((this._Natura != value)) { this.SendPropertyChanging(); this._Natura = value; this.SendPropertyChanged("Natura"); } }
		}

		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;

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
			// Copying the delegate to a local first means a handler detached between the null
			// check and the call cannot cause a null invocation.
			PropertyChangedEventHandler h = this.PropertyChanged;
			if ((h != null))
			{
				h(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
