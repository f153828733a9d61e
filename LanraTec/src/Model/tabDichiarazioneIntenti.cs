/*
 * Maps rows of dbo.tabDichiarazioneIntenti to objects for LINQ to SQL: an integer key Id plus the
 * nullable DataRegistrazione and NumRegistrazione columns. Setters raise PropertyChanging, write
 * the field, then raise PropertyChanged, and only when the value actually differs.
 */
namespace Model
{
	using System;
	using System.ComponentModel;
	using System.Data.Linq.Mapping;

	[Table(Name="dbo.tabDichiarazioneIntenti")]
	public class tabDichiarazioneIntenti : INotifyPropertyChanging, INotifyPropertyChanged
	{
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		private int _Id;
		/// <summary>
		/// Null until set. A non-null value must fall within SQL Server datetime's range of years
		/// 1753 to 9999 to be saved.
		/// </summary>
		private System.Nullable<System.DateTime> _DataRegistrazione;
		/// <summary>
		/// Nothing here assigns or checks this number; it holds whatever the caller or the database
		/// row supplies.
		/// </summary>
		private System.Nullable<int> _NumRegistrazione;

		public tabDichiarazioneIntenti()
		{
		}

		[Column(Storage="_Id", DbType="Int NOT NULL", IsPrimaryKey=true)]
		public int Id
		{
			get { return this._Id; }
			set { if ((this._Id != value)) { this.SendPropertyChanging(); this._Id = value; this.SendPropertyChanged("Id"); } }
		}

		[Column(Storage="_DataRegistrazione", DbType="DateTime")]
		public System.Nullable<System.DateTime> DataRegistrazione
		{
			get { return this._DataRegistrazione; }
			set { if ((this._DataRegistrazione != value)) { this.SendPropertyChanging(); this._DataRegistrazione = value; this.SendPropertyChanged("DataRegistrazione"); } }
		}

		[Column(Storage="_NumRegistrazione", DbType="Int")]
		public System.Nullable<int> NumRegistrazione
		{
			get { return this._NumRegistrazione; }
			set { if ((this._NumRegistrazione != value)) { this.SendPropertyChanging(); this._NumRegistrazione = value; this.SendPropertyChanged("NumRegistrazione"); } }
		}

		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void SendPropertyChanging()
		{
			PropertyChangingEventHandler h = this.PropertyChanging;
			if ((h != null))
			{
				// Every instance passes the same static args with an empty name.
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
