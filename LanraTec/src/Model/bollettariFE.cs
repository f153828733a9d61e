/*
 * Maps a row of due_sync.bollettariFE for LINQ to SQL: an integer key ID plus a nullable
 * idCliente. Setters raise PropertyChanging before and PropertyChanged after storing a new value,
 * and skip both when the value is unchanged.
 */
namespace Model
{
	using System;
	using System.ComponentModel;
	using System.Data.Linq.Mapping;

	[Table(Name="due_sync.bollettariFE")]
	public class bollettariFE : INotifyPropertyChanging, INotifyPropertyChanged
	{
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		private int _ID;
		private System.Nullable<int> _idCliente;

		public bollettariFE()
		{
		}

		[Column(Storage="_ID", DbType="Int NOT NULL", IsPrimaryKey=true)]
		public int ID
		{
			get { return this._ID; }
			set { if ((this._ID != value)) { this.SendPropertyChanging(); this._ID = value; this.SendPropertyChanged("ID"); } }
		}

		[Column(Storage="_idCliente", DbType="Int")]
		public System.Nullable<int> idCliente
		{
			get { return this._idCliente; }
			// The lifted != on Nullable<int> treats two nulls as equal and null against any number
			// as different, so setting null over 5 raises both events while null over null raises
			// none.
			set { if ((this._idCliente != value)) { this.SendPropertyChanging(); this._idCliente = value; this.SendPropertyChanged("idCliente"); } }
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
