/*
 * Maps rows of dbo.tabImpostazioni to objects for LINQ to SQL as pairs of strings, keyed by
 * descrizione and holding text in Valore. Setters raise PropertyChanging and PropertyChanged
 * around each real change.
 */
namespace Model
{
	using System;
	using System.ComponentModel;
	using System.Data.Linq.Mapping;

	[Table(Name="dbo.tabImpostazioni")]
	public class tabImpostazioni : INotifyPropertyChanging, INotifyPropertyChanged
	{
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		private string _descrizione;
		private string _Valore;

		public tabImpostazioni()
		{
		}

		/// <summary>
		/// The string key maps to the NOT NULL Descrizione column, yet a new object starts with
		/// null here, so it must be assigned before insert. String equality is ordinal, so the
		/// setter treats keys that differ only in case as different.
		/// </summary>
		[Column(Storage="_descrizione", Name="Descrizione", DbType="NVarChar(255) NOT NULL", IsPrimaryKey=true)]
		public string descrizione
		{
			get { return this._descrizione; }
			set { if ((this._descrizione != value)) { this.SendPropertyChanging(); this._descrizione = value; this.SendPropertyChanged("descrizione"); } }
		}

		[Column(Storage="_Valore", DbType="NVarChar(4000)")]
		public string Valore
		{
			get { return this._Valore; }
			set { if ((this._Valore != value)) { this.SendPropertyChanging(); this._Valore = value; this.SendPropertyChanged("Valore"); } }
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
