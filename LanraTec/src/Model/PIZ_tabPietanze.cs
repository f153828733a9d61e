/*
 * Maps one row of the dbo.PIZ_tabPietanze table for LINQ to SQL, with an integer primary key and
 * an optional text code. Each setter compares the new value with its backing field. Only when they
 * differ does it raise PropertyChanging, store the value and then raise PropertyChanged, so a
 * listener sees the old state before the change.
 */
namespace Model
{
	using System;
	using System.ComponentModel;
	using System.Data.Linq.Mapping;

	[Table(Name="dbo.PIZ_tabPietanze")]
	public class PIZ_tabPietanze : INotifyPropertyChanging, INotifyPropertyChanged
	{
		/// <summary>
		/// A single shared instance with an empty property name serves every PropertyChanging
		/// raise, so no new object is made per change.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		private int _idPietanza;
		private string _Codice;

		public PIZ_tabPietanze()
		{
		}

		[Column(Storage="_idPietanza", DbType="Int NOT NULL", IsPrimaryKey=true)]
		public int idPietanza
		{
			get { return this._idPietanza; }
			set { if ((this._idPietanza != value)) { this.SendPropertyChanging(); this._idPietanza = value; this.SendPropertyChanged("idPietanza"); } }
		}

		[Column(Storage="_Codice", DbType="NVarChar(50)")]
		public string Codice
		{
			get { return this._Codice; }
			set { if ((this._Codice != value)) { this.SendPropertyChanging(); this._Codice = value; this.SendPropertyChanged("Codice"); } }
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
