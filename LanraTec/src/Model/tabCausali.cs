/*
 * Maps each row of the dbo.tabCausali table to a tabCausali object for LINQ to SQL, with one
 * property per column and IdCausale as the primary key. Every setter compares the new value with
 * the stored field and acts only when they differ: it raises PropertyChanging, writes the field,
 * then raises PropertyChanged with the property name, so listeners see each real edit exactly
 * once.
 */
namespace Model
{
	using System;
	using System.ComponentModel;
	using System.Data.Linq.Mapping;

	[Table(Name="dbo.tabCausali")]
	public class tabCausali : INotifyPropertyChanging, INotifyPropertyChanged
	{
		/// <summary>
		/// One shared instance serves every property of every object. It carries an empty property
		/// name, so raising PropertyChanging allocates nothing.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		private int _IdCausale;
		private string _Causale;
		private string _CausaleEsterna;
		private string _TipoDocumentoPA;

		public tabCausali()
		{
		}

		/// <summary>
		/// The key is not marked as generated by the database, so LINQ to SQL sends whatever the
		/// property holds. A new object that was never given a key sends 0.
		/// </summary>
		[Column(Storage="_IdCausale", DbType="Int NOT NULL", IsPrimaryKey=true)]
		public int IdCausale
		{
			get { return this._IdCausale; }
			set { if ((this._IdCausale != value)) { this.SendPropertyChanging(); this._IdCausale = value; this.SendPropertyChanged("IdCausale"); } }
		}

		[Column(Storage="_Causale", DbType="NVarChar(255)")]
		public string Causale
		{
			get { return this._Causale; }
			set { if ((this._Causale != value)) { this.SendPropertyChanging(); this._Causale = value; this.SendPropertyChanged("Causale"); } }
		}

		[Column(Storage="_CausaleEsterna", DbType="NVarChar(255)")]
		public string CausaleEsterna
		{
			get { return this._CausaleEsterna; }
			set { if ((this._CausaleEsterna != value)) { this.SendPropertyChanging(); this._CausaleEsterna = value; this.SendPropertyChanged("CausaleEsterna"); } }
		}

		[Column(Storage="_TipoDocumentoPA", DbType="NVarChar(50)")]
		public string TipoDocumentoPA
		{
			get { return this._TipoDocumentoPA; }
			set { if ((this._TipoDocumentoPA != value)) { this.SendPropertyChanging(); this._TipoDocumentoPA = value; this.SendPropertyChanged("TipoDocumentoPA"); } }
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
