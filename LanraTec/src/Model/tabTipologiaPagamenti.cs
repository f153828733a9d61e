/*
 * Maps rows of the dbo.tabTipologiaPagamenti table to objects for LINQ to SQL: an integer key and
 * one text field of up to 50 characters. Each setter raises PropertyChanging, stores the value and
 * raises PropertyChanged, only when the value actually differs.
 */
namespace Model
{
	using System;
	using System.ComponentModel;
	using System.Data.Linq.Mapping;

	[Table(Name="dbo.tabTipologiaPagamenti")]
	public class tabTipologiaPagamenti : INotifyPropertyChanging, INotifyPropertyChanged
	{
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		private int _ID;
		private string _modalitaPagamentoSDI;

		public tabTipologiaPagamenti()
		{
		}

		/// <summary>
		/// The key is not database-generated, so inserts use exactly the ID the caller sets, 0 by
		/// default.
		/// </summary>
		[Column(Storage="_ID", DbType="Int NOT NULL", IsPrimaryKey=true)]
		public int ID
		{
			get { return this._ID; }
			set { if ((this._ID != value)) { this.SendPropertyChanging(); this._ID = value; this.SendPropertyChanged("ID"); } }
		}

		[Column(Storage="_modalitaPagamentoSDI", DbType="NVarChar(50)")]
		public string modalitaPagamentoSDI
		{
			get { return this._modalitaPagamentoSDI; }
			// Ordinal, case-sensitive comparison: changing only the letter case still counts as an
			// edit and marks the row modified.
			set { if ((this._modalitaPagamentoSDI != value)) { this.SendPropertyChanging(); this._modalitaPagamentoSDI = value; this.SendPropertyChanged("modalitaPagamentoSDI"); } }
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
