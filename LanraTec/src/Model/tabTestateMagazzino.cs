/*
 * Maps rows of the dbo.tabTestateMagazzino table to objects for LINQ to SQL: an integer key, an
 * optional date, an optional IdFattura and an optional integer document number. Each setter raises
 * PropertyChanging before storing a different value and PropertyChanged after, and equal values
 * raise nothing, so change tracking sees only real edits.
 */
namespace Model
{
	using System;
	using System.ComponentModel;
	using System.Data.Linq.Mapping;

	[Table(Name="dbo.tabTestateMagazzino")]
	public class tabTestateMagazzino : INotifyPropertyChanging, INotifyPropertyChanged
	{
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		/// <summary>
		/// Primary key without IsDbGenerated, so the caller supplies it before insert; a fresh
		/// instance starts at 0.
		/// </summary>
		private int _IdTestata;
		private System.Nullable<System.DateTime> _DataDocumento;
		/// <summary>
		/// A plain nullable int with no association attribute, so LINQ to SQL does not load or
		/// check any related row through it.
		/// </summary>
		private System.Nullable<int> _IdFattura;
		/// <summary>
		/// Here the document number is an int?, while tabTestateFatture stores its NumeroDocumento
		/// as text. Values moved between the two need an explicit conversion.
		/// </summary>
		private System.Nullable<int> _NumeroDocumento;

		public tabTestateMagazzino()
		{
		}

		[Column(Storage="_IdTestata", DbType="Int NOT NULL", IsPrimaryKey=true)]
		public int IdTestata
		{
			get { return this._IdTestata; }
			set { if ((this._IdTestata != value)) { this.SendPropertyChanging(); this._IdTestata = value; this.SendPropertyChanged("IdTestata"); } }
		}

		[Column(Storage="_DataDocumento", DbType="DateTime")]
		public System.Nullable<System.DateTime> DataDocumento
		{
			get { return this._DataDocumento; }
			set { if ((this._DataDocumento != value)) { this.SendPropertyChanging(); this._DataDocumento = value; this.SendPropertyChanged("DataDocumento"); } }
		}

		[Column(Storage="_IdFattura", DbType="Int")]
		public System.Nullable<int> IdFattura
		{
			get { return this._IdFattura; }
			set { if ((this._IdFattura != value)) { this.SendPropertyChanging(); this._IdFattura = value; this.SendPropertyChanged("IdFattura"); } }
		}

		[Column(Storage="_NumeroDocumento", DbType="Int")]
		public System.Nullable<int> NumeroDocumento
		{
			get { return this._NumeroDocumento; }
			// Worked case: null to 7 raises both events, 7 to 7 raises none, and 7 back to null
			// raises both again.
			set { if ((this._NumeroDocumento != value)) { this.SendPropertyChanging(); this._NumeroDocumento = value; this.SendPropertyChanged("NumeroDocumento"); } }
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
			PropertyChangedEventHandler h = this.PropertyChanged;
			if ((h != null))
			{
				h(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
