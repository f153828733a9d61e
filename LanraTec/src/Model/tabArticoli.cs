/*
 * Maps a row of dbo.tabArticoli for LINQ to SQL, with the integer primary key idArticolo and a
 * text CodiceArticolo of up to 50 characters. A setter that receives the value already held does
 * nothing; otherwise it announces the change, stores the value and then reports which property
 * changed.
 */
namespace Model
{
	using System;
	using System.ComponentModel;
	using System.Data.Linq.Mapping;

	[Table(Name="dbo.tabArticoli")]
	public class tabArticoli : INotifyPropertyChanging, INotifyPropertyChanged
	{
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		private int _idArticolo;
		private string _CodiceArticolo;

		public tabArticoli()
		{
		}

		[Column(Storage="_idArticolo", DbType="Int NOT NULL", IsPrimaryKey=true)]
		public int idArticolo
		{
			get { return this._idArticolo; }
			set { if ((this._idArticolo != value)) { this.SendPropertyChanging(); this._idArticolo = value; this.SendPropertyChanged("idArticolo"); } }
		}

		[Column(Storage="_CodiceArticolo", DbType="NVarChar(50)")]
		public string CodiceArticolo
		{
			get { return this._CodiceArticolo; }
			// String != compares contents, so assigning an equal but separate string raises no
			// events; null against any string counts as a change.
			set { if ((this._CodiceArticolo != value)) { this.SendPropertyChanging(); this._CodiceArticolo = value; this.SendPropertyChanged("CodiceArticolo"); } }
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
