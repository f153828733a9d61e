/*
 * Maps a row of dbo.tabBollettari for LINQ to SQL, with integer key ID and a text Bollettario
 * column. Changing either property raises PropertyChanging, then updates the field, then raises
 * PropertyChanged naming the property; repeating the current value raises nothing.
 */
namespace Model
{
	using System;
	using System.ComponentModel;
	using System.Data.Linq.Mapping;

	[Table(Name="dbo.tabBollettari")]
	public class tabBollettari : INotifyPropertyChanging, INotifyPropertyChanged
	{
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		private int _ID;
		private string _Bollettario;

		public tabBollettari()
		{
		}

		[Column(Storage="_ID", DbType="Int NOT NULL", IsPrimaryKey=true)]
		public int ID
		{
			get { return this._ID; }
			set { if ((this._ID != value)) { this.SendPropertyChanging(); this._ID = value; this.SendPropertyChanged("ID"); } }
		}

		[Column(Storage="_Bollettario", DbType="NVarChar(50)")]
		public string Bollettario
		{
			get { return this._Bollettario; }
			set { if ((this._Bollettario != value)) { this.SendPropertyChanging(); this._Bollettario = value; this.SendPropertyChanged("Bollettario"); } }
		}

		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void SendPropertyChanging()
		{
			PropertyChangingEventHandler h = this.PropertyChanging;
			if ((h != null))
			{
				// The changing event always carries an empty property name from the shared static
				// args, so listeners learn that something will change but not which property.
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
