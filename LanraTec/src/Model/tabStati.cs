/*
 * Maps rows of the dbo.tabStati table to objects for LINQ to SQL, each with a text key of up to 10
 * characters and an optional description. Every setter compares the new value with the stored one.
 * Only when they differ does it raise PropertyChanging before the assignment and PropertyChanged
 * after it, so a change-tracking DataContext can record the old value before it is overwritten.
 */
namespace Model
{
	using System;
	using System.ComponentModel;
	using System.Data.Linq.Mapping;

	[Table(Name="dbo.tabStati")]
	public class tabStati : INotifyPropertyChanging, INotifyPropertyChanged
	{
		/// <summary>
		/// One shared instance serves every PropertyChanging call, so listeners always get an empty
		/// property name and cannot tell which column is about to change.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		private string _CodiceISO;
		private string _Descrizione;

		public tabStati()
		{
		}

		/// <summary>
		/// LINQ to SQL treats this key as the row's identity, and NOT NULL means a null CodiceISO
		/// is only rejected when the row reaches the database; nothing in this class checks it or
		/// its length.
		/// </summary>
		[Column(Storage="_CodiceISO", DbType="NVarChar(10) NOT NULL", IsPrimaryKey=true)]
		public string CodiceISO
		{
			get { return this._CodiceISO; }
			set { if ((this._CodiceISO != value)) { this.SendPropertyChanging(); this._CodiceISO = value; this.SendPropertyChanged("CodiceISO"); } }
		}

		[Column(Storage="_Descrizione", DbType="NVarChar(4000)")]
		public string Descrizione
		{
			get { return this._Descrizione; }
			set { if ((this._Descrizione != value)) { this.SendPropertyChanging(); this._Descrizione = value; this.SendPropertyChanged("Descrizione"); } }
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
