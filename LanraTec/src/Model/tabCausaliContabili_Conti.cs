/*
 * Maps rows of dbo.tabCausaliContabili_Conti to objects for LINQ to SQL, keyed by ID, with four
 * nullable integer columns where null stands for SQL NULL. Setters raise PropertyChanging before
 * writing a field and PropertyChanged after it, and only when the value really changes.
 */
namespace Model
{
	using System;
	using System.ComponentModel;
	using System.Data.Linq.Mapping;

	[Table(Name="dbo.tabCausaliContabili_Conti")]
	public class tabCausaliContabili_Conti : INotifyPropertyChanging, INotifyPropertyChanged
	{
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		private int _ID;
		/// <summary>
		/// These Nullable&lt;int&gt; fields start as null in a new object, so their columns are
		/// inserted as NULL unless a value is assigned first.
		/// </summary>
		private System.Nullable<int> _IdCausaleContabile;
		private System.Nullable<int> _idConto;
		private System.Nullable<int> _IdImputazione;
		private System.Nullable<int> _TipoMovimento;

		public tabCausaliContabili_Conti()
		{
		}

		[Column(Storage="_ID", DbType="Int NOT NULL", IsPrimaryKey=true)]
		public int ID
		{
			get { return this._ID; }
			set { if ((this._ID != value)) { this.SendPropertyChanging(); this._ID = value; this.SendPropertyChanged("ID"); } }
		}

		[Column(Storage="_IdCausaleContabile", DbType="Int")]
		public System.Nullable<int> IdCausaleContabile
		{
			get { return this._IdCausaleContabile; }
			// The lifted != treats two nulls as equal and null against any number as different.
			// Setting null over null raises nothing, while setting 0 over null raises both events.
			set { if ((this._IdCausaleContabile != value)) { this.SendPropertyChanging(); this._IdCausaleContabile = value; this.SendPropertyChanged("IdCausaleContabile"); } }
		}

		[Column(Storage="_idConto", DbType="Int")]
		public System.Nullable<int> idConto
		{
			get { return this._idConto; }
			set { if ((this._idConto != value)) { this.SendPropertyChanging(); this._idConto = value; this.SendPropertyChanged("idConto"); } }
		}

		[Column(Storage="_IdImputazione", DbType="Int")]
		public System.Nullable<int> IdImputazione
		{
			get { return this._IdImputazione; }
			set { if ((this._IdImputazione != value)) { this.SendPropertyChanging(); this._IdImputazione = value; this.SendPropertyChanged("IdImputazione"); } }
		}

		[Column(Storage="_TipoMovimento", DbType="Int")]
		public System.Nullable<int> TipoMovimento
		{
			get { return this._TipoMovimento; }
			set { if ((this._TipoMovimento != value)) { this.SendPropertyChanging(); this._TipoMovimento = value; this.SendPropertyChanged("TipoMovimento"); } }
		}

		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void SendPropertyChanging()
		{
			// Copying the delegate to a local first means a handler removed on another thread
			// between the null check and the call cannot leave a null to invoke.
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
