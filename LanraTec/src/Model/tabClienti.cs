/*
 * Maps rows of dbo.tabClienti to objects for LINQ to SQL, with IdCLiente as the primary key.
 * Nullable Bit, DateTime, Float and Int columns become Nullable<bool>, Nullable<DateTime>,
 * Nullable<double> and Nullable<int>, and NVarChar columns become strings. Because each Column
 * attribute names a Storage field, LINQ to SQL fills those fields directly when it reads rows, so
 * loading raises no events; only later assignments through the setters do. Each setter raises
 * PropertyChanging while the old value is still in place, stores the new one, then raises
 * PropertyChanged naming the property. It does nothing when the value is equal.
 */
namespace Model
{
	using System;
	using System.ComponentModel;
	using System.Data.Linq.Mapping;

	[Table(Name="dbo.tabClienti")]
	public class tabClienti : INotifyPropertyChanging, INotifyPropertyChanged
	{
		/// <summary>
		/// Shared by all properties and instances. Its empty name tells listeners that the object
		/// is changing without saying which property, because SendPropertyChanging takes no name.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		/// <summary>
		/// Defaults to 0 in a new object. The mapping does not mark it as generated by the
		/// database, so whatever value it holds is sent on insert.
		/// </summary>
		private int _IdCLiente;
		private System.Nullable<bool> _Cliente;
		private System.Nullable<bool> _Contatto;
		private System.Nullable<bool> _Fornitore;
		private System.Nullable<bool> _IsAttivaFattEstera;
		private System.Nullable<bool> _isPubblicaAmministrazione;
		private System.Nullable<bool> _PersonaFisica;
		private System.Nullable<bool> _ScontoCliente;
		private System.Nullable<System.DateTime> _DataAgg;
		private System.Nullable<System.DateTime> _DataCreaz;
		private System.Nullable<System.DateTime> _OraCreaz;
		private System.Nullable<double> _Sconto1;
		private System.Nullable<double> _Sconto2;
		private System.Nullable<double> _Sconto3;
		private System.Nullable<double> _Sconto4;
		private System.Nullable<int> _IdListino;
		private System.Nullable<int> _scontoListini;
		private System.Nullable<int> _StatoCliente;
		private string _CAP;
		private string _CodiceFiscale;
		private string _CodiceUnivocoUfficio;
		private string _Email;
		private string _EmailPec;
		private string _Indirizzo;
		private string _MailAmministrazione;
		private string _MailCommerciale;
		private string _Paese;
		private string _PartitaIva;
		private string _Provincia;
		private string _RagioneSociale1;
		private string _RagioneSociale2;
		private string _Stato;
		private string _UtenteUltimoAccesso;

		public tabClienti()
		{
		}

		/// <summary>
		/// Name makes the database column idCliente while the property keeps the spelling
		/// IdCLiente, so queries on the property are translated to that column.
		/// </summary>
		[Column(Storage="_IdCLiente", Name="idCliente", DbType="Int NOT NULL", IsPrimaryKey=true)]
		public int IdCLiente
		{
			get { return this._IdCLiente; }
			set { if ((this._IdCLiente != value)) { this.SendPropertyChanging(); this._IdCLiente = value; this.SendPropertyChanged("IdCLiente"); } }
		}

		[Column(Storage="_Cliente", DbType="Bit")]
		public System.Nullable<bool> Cliente
		{
			get { return this._Cliente; }
			// For Nullable<bool> the lifted != makes null, false and true three distinct values,
			// so moving from null to false raises both events.
			set { if ((this._Cliente != value)) { this.SendPropertyChanging(); this._Cliente = value; this.SendPropertyChanged("Cliente"); } }
		}

		[Column(Storage="_Contatto", DbType="Bit")]
		public System.Nullable<bool> Contatto
		{
			get { return this._Contatto; }
			set { if ((this._Contatto != value)) { this.SendPropertyChanging(); this._Contatto = value; this.SendPropertyChanged("Contatto"); } }
		}

		[Column(Storage="_Fornitore", DbType="Bit")]
		public System.Nullable<bool> Fornitore
		{
			get { return this._Fornitore; }
			set { if ((this._Fornitore != value)) { this.SendPropertyChanging(); this._Fornitore = value; this.SendPropertyChanged("Fornitore"); } }
		}

		[Column(Storage="_IsAttivaFattEstera", DbType="Bit")]
		public System.Nullable<bool> IsAttivaFattEstera
		{
			get { return this._IsAttivaFattEstera; }
			set { if ((this._IsAttivaFattEstera != value)) { this.SendPropertyChanging(); this._IsAttivaFattEstera = value; this.SendPropertyChanged("IsAttivaFattEstera"); } }
		}

		[Column(Storage="_isPubblicaAmministrazione", DbType="Bit")]
		public System.Nullable<bool> isPubblicaAmministrazione
		{
			get { return this._isPubblicaAmministrazione; }
			set { if ((this._isPubblicaAmministrazione != value)) { this.SendPropertyChanging(); this._isPubblicaAmministrazione = value; this.SendPropertyChanged("isPubblicaAmministrazione"); } }
		}

		[Column(Storage="_PersonaFisica", DbType="Bit")]
		public System.Nullable<bool> PersonaFisica
		{
			get { return this._PersonaFisica; }
			set { if ((this._PersonaFisica != value)) { this.SendPropertyChanging(); this._PersonaFisica = value; this.SendPropertyChanged("PersonaFisica"); } }
		}

		[Column(Storage="_ScontoCliente", DbType="Bit")]
		public System.Nullable<bool> ScontoCliente
		{
			get { return this._ScontoCliente; }
			set { if ((this._ScontoCliente != value)) { this.SendPropertyChanging(); this._ScontoCliente = value; this.SendPropertyChanged("ScontoCliente"); } }
		}

		[Column(Storage="_DataAgg", DbType="DateTime")]
		public System.Nullable<System.DateTime> DataAgg
		{
			get { return this._DataAgg; }
			// DateTime equality compares ticks only, so assigning the same instant with a
			// different Kind is treated as no change and raises nothing.
			set { if ((this._DataAgg != value)) { this.SendPropertyChanging(); this._DataAgg = value; this.SendPropertyChanged("DataAgg"); } }
		}

		/// <summary>
		/// SQL Server datetime holds only years 1753 through 9999 and rounds to about a
		/// three-hundredth of a second. DateTime.MinValue therefore cannot be saved, and a value
		/// read back may differ slightly from the one assigned.
		/// </summary>
		[Column(Storage="_DataCreaz", DbType="DateTime")]
		public System.Nullable<System.DateTime> DataCreaz
		{
			get { return this._DataCreaz; }
			set { if ((this._DataCreaz != value)) { this.SendPropertyChanging(); this._DataCreaz = value; this.SendPropertyChanged("DataCreaz"); } }
		}

		/// <summary>
		/// Mapped as a full DateTime like DataCreaz; nothing here separates a time part from a date
		/// part.
		/// </summary>
		[Column(Storage="_OraCreaz", DbType="DateTime")]
		public System.Nullable<System.DateTime> OraCreaz
		{
			get { return this._OraCreaz; }
			set { if ((this._OraCreaz != value)) { this.SendPropertyChanging(); this._OraCreaz = value; this.SendPropertyChanged("OraCreaz"); } }
		}

		/// <summary>
		/// Float is an eight-byte floating type, matching double. Because NaN != NaN is true,
		/// assigning double.NaN when the field already holds NaN still raises both events every
		/// time.
		/// </summary>
		[Column(Storage="_Sconto1", DbType="Float")]
		public System.Nullable<double> Sconto1
		{
			get { return this._Sconto1; }
			set { if ((this._Sconto1 != value)) { this.SendPropertyChanging(); this._Sconto1 = value; this.SendPropertyChanged("Sconto1"); } }
		}

		[Column(Storage="_Sconto2", DbType="Float")]
		public System.Nullable<double> Sconto2
		{
			get { return this._Sconto2; }
			set { if ((this._Sconto2 != value)) { this.SendPropertyChanging(); this._Sconto2 = value; this.SendPropertyChanged("Sconto2"); } }
		}

		[Column(Storage="_Sconto3", DbType="Float")]
		public System.Nullable<double> Sconto3
		{
			get { return this._Sconto3; }
			set { if ((this._Sconto3 != value)) { this.SendPropertyChanging(); this._Sconto3 = value; this.SendPropertyChanged("Sconto3"); } }
		}

		/// <summary>
		/// The four Sconto columns are independent; no code here relates them to each other or to
		/// ScontoCliente.
		/// </summary>
		[Column(Storage="_Sconto4", DbType="Float")]
		public System.Nullable<double> Sconto4
		{
			get { return this._Sconto4; }
			set { if ((this._Sconto4 != value)) { this.SendPropertyChanging(); this._Sconto4 = value; this.SendPropertyChanged("Sconto4"); } }
		}

		[Column(Storage="_IdListino", DbType="Int")]
		public System.Nullable<int> IdListino
		{
			get { return this._IdListino; }
			set { if ((this._IdListino != value)) { this.SendPropertyChanging(); this._IdListino = value; this.SendPropertyChanged("IdListino"); } }
		}

		/// <summary>
		/// Mapped to an Int column, so unlike Sconto1 through Sconto4 it holds whole numbers only.
		/// </summary>
		[Column(Storage="_scontoListini", DbType="Int")]
		public System.Nullable<int> scontoListini
		{
			get { return this._scontoListini; }
			set { if ((this._scontoListini != value)) { this.SendPropertyChanging(); this._scontoListini = value; this.SendPropertyChanged("scontoListini"); } }
		}

		[Column(Storage="_StatoCliente", DbType="Int")]
		public System.Nullable<int> StatoCliente
		{
			get { return this._StatoCliente; }
			set { if ((this._StatoCliente != value)) { this.SendPropertyChanging(); this._StatoCliente = value; this.SendPropertyChanged("StatoCliente"); } }
		}

		/// <summary>
		/// The setter does not check length. A string longer than this column's 10 characters is
		/// accepted here and left for the database to refuse when changes are submitted.
		/// </summary>
		[Column(Storage="_CAP", DbType="NVarChar(10)")]
		public string CAP
		{
			get { return this._CAP; }
			// String != compares contents, so assigning an equal string from another source raises
			// no events, while null and the empty string count as different values.
			set { if ((this._CAP != value)) { this.SendPropertyChanging(); this._CAP = value; this.SendPropertyChanged("CAP"); } }
		}

		[Column(Storage="_CodiceFiscale", DbType="NVarChar(50)")]
		public string CodiceFiscale
		{
			get { return this._CodiceFiscale; }
			set { if ((this._CodiceFiscale != value)) { this.SendPropertyChanging(); this._CodiceFiscale = value; this.SendPropertyChanged("CodiceFiscale"); } }
		}

		/// <summary>
		/// Limited to 50 characters by the column type; like every string column here it may be
		/// null.
		/// </summary>
		[Column(Storage="_CodiceUnivocoUfficio", DbType="NVarChar(50)")]
		public string CodiceUnivocoUfficio
		{
			get { return this._CodiceUnivocoUfficio; }
			set { if ((this._CodiceUnivocoUfficio != value)) { this.SendPropertyChanging(); this._CodiceUnivocoUfficio = value; this.SendPropertyChanged("CodiceUnivocoUfficio"); } }
		}

		[Column(Storage="_Email", DbType="NVarChar(255)")]
		public string Email
		{
			get { return this._Email; }
			set { if ((this._Email != value)) { this.SendPropertyChanging(); this._Email = value; this.SendPropertyChanged("Email"); } }
		}

		[Column(Storage="_EmailPec", DbType="NVarChar(255)")]
		public string EmailPec
		{
			get { return this._EmailPec; }
			set { if ((this._EmailPec != value)) { this.SendPropertyChanging(); this._EmailPec = value; this.SendPropertyChanged("EmailPec"); } }
		}

		[Column(Storage="_Indirizzo", DbType="NVarChar(255)")]
		public string Indirizzo
		{
			get { return this._Indirizzo; }
			set { if ((this._Indirizzo != value)) { this.SendPropertyChanging(); this._Indirizzo = value; this.SendPropertyChanged("Indirizzo"); } }
		}

		[Column(Storage="_MailAmministrazione", DbType="NVarChar(255)")]
		public string MailAmministrazione
		{
			get { return this._MailAmministrazione; }
			set { if ((this._MailAmministrazione != value)) { this.SendPropertyChanging(); this._MailAmministrazione = value; this.SendPropertyChanged("MailAmministrazione"); } }
		}

		[Column(Storage="_MailCommerciale", DbType="NVarChar(255)")]
		public string MailCommerciale
		{
			get { return this._MailCommerciale; }
			set { if ((this._MailCommerciale != value)) { this.SendPropertyChanging(); this._MailCommerciale = value; this.SendPropertyChanged("MailCommerciale"); } }
		}

		[Column(Storage="_Paese", DbType="NVarChar(255)")]
		public string Paese
		{
			get { return this._Paese; }
			set { if ((this._Paese != value)) { this.SendPropertyChanging(); this._Paese = value; this.SendPropertyChanged("Paese"); } }
		}

		[Column(Storage="_PartitaIva", DbType="NVarChar(50)")]
		public string PartitaIva
		{
			get { return this._PartitaIva; }
			set { if ((this._PartitaIva != value)) { this.SendPropertyChanging(); this._PartitaIva = value; this.SendPropertyChanged("PartitaIva"); } }
		}

		/// <summary>
		/// Same 10-character limit as CAP, and also unchecked by the setter.
		/// </summary>
		[Column(Storage="_Provincia", DbType="NVarChar(10)")]
		public string Provincia
		{
			get { return this._Provincia; }
			set { if ((this._Provincia != value)) { this.SendPropertyChanging(); this._Provincia = value; this.SendPropertyChanged("Provincia"); } }
		}

		[Column(Storage="_RagioneSociale1", DbType="NVarChar(255)")]
		public string RagioneSociale1
		{
			get { return this._RagioneSociale1; }
			set { if ((this._RagioneSociale1 != value)) { this.SendPropertyChanging(); this._RagioneSociale1 = value; this.SendPropertyChanged("RagioneSociale1"); } }
		}

		[Column(Storage="_RagioneSociale2", DbType="NVarChar(255)")]
		public string RagioneSociale2
		{
			get { return this._RagioneSociale2; }
			set { if ((this._RagioneSociale2 != value)) { this.SendPropertyChanging(); this._RagioneSociale2 = value; this.SendPropertyChanged("RagioneSociale2"); } }
		}

		[Column(Storage="_Stato", DbType="NVarChar(255)")]
		public string Stato
		{
			get { return this._Stato; }
			set { if ((this._Stato != value)) { this.SendPropertyChanging(); this._Stato = value; this.SendPropertyChanged("Stato"); } }
		}

		/// <summary>
		/// The setter stores whatever it is given; nothing in this class fills it in automatically
		/// when other properties change.
		/// </summary>
		[Column(Storage="_UtenteUltimoAccesso", DbType="NVarChar(255)")]
		public string UtenteUltimoAccesso
		{
			get { return this._UtenteUltimoAccesso; }
			set { if ((this._UtenteUltimoAccesso != value)) { this.SendPropertyChanging(); this._UtenteUltimoAccesso = value; this.SendPropertyChanged("UtenteUltimoAccesso"); } }
		}

		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Takes no property name and always sends the shared empty-name args, so handlers must not
		/// rely on e.PropertyName for this event.
		/// </summary>
		protected virtual void SendPropertyChanging()
		{
			// Reading the event into a local before testing it avoids a NullReferenceException if
			// the last handler is removed on another thread between the test and the call.
			PropertyChangingEventHandler h = this.PropertyChanging;
			if ((h != null))
			{
				h(this, emptyChangingEventArgs);
			}
		}

		/// <summary>
		/// Allocates new args on each call because the name differs per property. It is virtual, so
		/// a derived class can override it.
		/// </summary>
		protected virtual void SendPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler h = this.PropertyChanged;
			if ((h != null))
			{
				// Handlers run synchronously on the setter's thread, after the field already holds
				// the new value.
				h(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
