/*
 * Maps rows of dbo.tabDettaglioFatture to objects for LINQ to SQL, with IdDettaglio as the primary
 * key. Float amounts become Nullable<double>, Int references become Nullable<int>, and NVarChar
 * text becomes strings. The class only stores values: no property derives another, so fields such
 * as TotaleNettoSconto and Imponibile hold whatever the caller last assigned. Setters skip equal
 * values; otherwise they raise PropertyChanging, write the field and raise PropertyChanged with
 * the property name.
 */
namespace Model
{
	using System;
	using System.ComponentModel;
	using System.Data.Linq.Mapping;

	[Table(Name="dbo.tabDettaglioFatture")]
	public class tabDettaglioFatture : INotifyPropertyChanging, INotifyPropertyChanged
	{
		/// <summary>
		/// Reused for every PropertyChanging event of every object; it carries an empty property
		/// name.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		private int _IdDettaglio;
		private System.Nullable<double> _AliquotaIva;
		private System.Nullable<double> _Imponibile;
		private System.Nullable<double> _PrezzoVenditaNettoIva;
		private System.Nullable<double> _Quantita2;
		private System.Nullable<double> _Sconto1;
		private System.Nullable<double> _Sconto2;
		private System.Nullable<double> _Sconto3;
		private System.Nullable<double> _Sconto4;
		private System.Nullable<double> _TotaleNettoSconto;
		private System.Nullable<int> _IdArticolo;
		private System.Nullable<int> _idDettaglio_RifMPF;
		private System.Nullable<int> _idPietanza;
		private System.Nullable<int> _IdTestata;
		private System.Nullable<int> _idTestataDocumentoFatturato;
		private System.Nullable<int> _Riga;
		private System.Nullable<int> _tipoDocumentoFatturato;
		private string _Annotazioni;
		private string _BarCode;
		private string _CodiceIva;
		private string _Descrizione;
		private string _DocumentoRiferimento;
		private string _UM2;

		/// <summary>
		/// The constructor sets nothing, so a new object starts with IdDettaglio 0, every nullable
		/// number null and every string null.
		/// </summary>
		public tabDettaglioFatture()
		{
		}

		/// <summary>
		/// The key is not marked as generated, so an insert writes the value IdDettaglio holds,
		/// which is 0 for a fresh object.
		/// </summary>
		[Column(Storage="_IdDettaglio", DbType="Int NOT NULL", IsPrimaryKey=true)]
		public int IdDettaglio
		{
			get { return this._IdDettaglio; }
			set { if ((this._IdDettaglio != value)) { this.SendPropertyChanging(); this._IdDettaglio = value; this.SendPropertyChanged("IdDettaglio"); } }
		}

		/// <summary>
		/// Stored as a double with no rounding here, so binary floating-point error survives. For
		/// example, a computed 0.1 + 0.2 is 0.30000000000000004, which differs from an assigned 0.3
		/// and counts as a change in the setter.
		/// </summary>
		[Column(Storage="_AliquotaIva", DbType="Float")]
		public System.Nullable<double> AliquotaIva
		{
			get { return this._AliquotaIva; }
			set { if ((this._AliquotaIva != value)) { this.SendPropertyChanging(); this._AliquotaIva = value; this.SendPropertyChanged("AliquotaIva"); } }
		}

		[Column(Storage="_Imponibile", DbType="Float")]
		public System.Nullable<double> Imponibile
		{
			get { return this._Imponibile; }
			set { if ((this._Imponibile != value)) { this.SendPropertyChanging(); this._Imponibile = value; this.SendPropertyChanged("Imponibile"); } }
		}

		[Column(Storage="_PrezzoVenditaNettoIva", DbType="Float")]
		public System.Nullable<double> PrezzoVenditaNettoIva
		{
			get { return this._PrezzoVenditaNettoIva; }
			set { if ((this._PrezzoVenditaNettoIva != value)) { this.SendPropertyChanging(); this._PrezzoVenditaNettoIva = value; this.SendPropertyChanged("PrezzoVenditaNettoIva"); } }
		}

		/// <summary>
		/// A nullable double, so null is distinct from 0 and moving between them raises both
		/// events.
		/// </summary>
		[Column(Storage="_Quantita2", DbType="Float")]
		public System.Nullable<double> Quantita2
		{
			get { return this._Quantita2; }
			set { if ((this._Quantita2 != value)) { this.SendPropertyChanging(); this._Quantita2 = value; this.SendPropertyChanged("Quantita2"); } }
		}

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

		[Column(Storage="_Sconto4", DbType="Float")]
		public System.Nullable<double> Sconto4
		{
			get { return this._Sconto4; }
			set { if ((this._Sconto4 != value)) { this.SendPropertyChanging(); this._Sconto4 = value; this.SendPropertyChanged("Sconto4"); } }
		}

		/// <summary>
		/// Not computed from the Sconto fields or any price; setting Sconto1 leaves this value
		/// untouched until the caller assigns it.
		/// </summary>
		[Column(Storage="_TotaleNettoSconto", DbType="Float")]
		public System.Nullable<double> TotaleNettoSconto
		{
			get { return this._TotaleNettoSconto; }
			set { if ((this._TotaleNettoSconto != value)) { this.SendPropertyChanging(); this._TotaleNettoSconto = value; this.SendPropertyChanged("TotaleNettoSconto"); } }
		}

		[Column(Storage="_IdArticolo", DbType="Int")]
		public System.Nullable<int> IdArticolo
		{
			get { return this._IdArticolo; }
			set { if ((this._IdArticolo != value)) { this.SendPropertyChanging(); this._IdArticolo = value; this.SendPropertyChanged("IdArticolo"); } }
		}

		/// <summary>
		/// The attribute gives no Name, so the mixed spelling idDettaglio_RifMPF is used both as
		/// the property name and as the column name.
		/// </summary>
		[Column(Storage="_idDettaglio_RifMPF", DbType="Int")]
		public System.Nullable<int> idDettaglio_RifMPF
		{
			get { return this._idDettaglio_RifMPF; }
			set { if ((this._idDettaglio_RifMPF != value)) { this.SendPropertyChanging(); this._idDettaglio_RifMPF = value; this.SendPropertyChanged("idDettaglio_RifMPF"); } }
		}

		[Column(Storage="_idPietanza", DbType="Int")]
		public System.Nullable<int> idPietanza
		{
			get { return this._idPietanza; }
			set { if ((this._idPietanza != value)) { this.SendPropertyChanging(); this._idPietanza = value; this.SendPropertyChanged("idPietanza"); } }
		}

		[Column(Storage="_IdTestata", DbType="Int")]
		public System.Nullable<int> IdTestata
		{
			get { return this._IdTestata; }
			set { if ((this._IdTestata != value)) { this.SendPropertyChanging(); this._IdTestata = value; this.SendPropertyChanged("IdTestata"); } }
		}

		[Column(Storage="_idTestataDocumentoFatturato", DbType="Int")]
		public System.Nullable<int> idTestataDocumentoFatturato
		{
			get { return this._idTestataDocumentoFatturato; }
			set { if ((this._idTestataDocumentoFatturato != value)) { this.SendPropertyChanging(); this._idTestataDocumentoFatturato = value; this.SendPropertyChanged("idTestataDocumentoFatturato"); } }
		}

		/// <summary>
		/// Nullable, so a row may have no number here; nothing in this class orders lines by it or
		/// keeps it unique.
		/// </summary>
		[Column(Storage="_Riga", DbType="Int")]
		public System.Nullable<int> Riga
		{
			get { return this._Riga; }
			set { if ((this._Riga != value)) { this.SendPropertyChanging(); this._Riga = value; this.SendPropertyChanged("Riga"); } }
		}

		[Column(Storage="_tipoDocumentoFatturato", DbType="Int")]
		public System.Nullable<int> tipoDocumentoFatturato
		{
			get { return this._tipoDocumentoFatturato; }
			set { if ((this._tipoDocumentoFatturato != value)) { this.SendPropertyChanging(); this._tipoDocumentoFatturato = value; this.SendPropertyChanged("tipoDocumentoFatturato"); } }
		}

		/// <summary>
		/// NVarChar(4000) is the largest fixed length for NVarChar, and the setter does not trim
		/// longer text assigned here.
		/// </summary>
		[Column(Storage="_Annotazioni", DbType="NVarChar(4000)")]
		public string Annotazioni
		{
			get { return this._Annotazioni; }
			// Comparison is ordinal and case-sensitive, so changing only letter case, as from abc
			// to ABC, counts as a change.
			set { if ((this._Annotazioni != value)) { this.SendPropertyChanging(); this._Annotazioni = value; this.SendPropertyChanged("Annotazioni"); } }
		}

		/// <summary>
		/// Held as text of up to 50 characters, so leading zeros in a value like 00123 are kept as
		/// typed.
		/// </summary>
		[Column(Storage="_BarCode", DbType="NVarChar(50)")]
		public string BarCode
		{
			get { return this._BarCode; }
			set { if ((this._BarCode != value)) { this.SendPropertyChanging(); this._BarCode = value; this.SendPropertyChanged("BarCode"); } }
		}

		[Column(Storage="_CodiceIva", DbType="NVarChar(50)")]
		public string CodiceIva
		{
			get { return this._CodiceIva; }
			set { if ((this._CodiceIva != value)) { this.SendPropertyChanging(); this._CodiceIva = value; this.SendPropertyChanged("CodiceIva"); } }
		}

		[Column(Storage="_Descrizione", DbType="NVarChar(4000)")]
		public string Descrizione
		{
			get { return this._Descrizione; }
			set { if ((this._Descrizione != value)) { this.SendPropertyChanging(); this._Descrizione = value; this.SendPropertyChanged("Descrizione"); } }
		}

		[Column(Storage="_DocumentoRiferimento", DbType="NVarChar(255)")]
		public string DocumentoRiferimento
		{
			get { return this._DocumentoRiferimento; }
			set { if ((this._DocumentoRiferimento != value)) { this.SendPropertyChanging(); this._DocumentoRiferimento = value; this.SendPropertyChanged("DocumentoRiferimento"); } }
		}

		[Column(Storage="_UM2", DbType="NVarChar(50)")]
		public string UM2
		{
			get { return this._UM2; }
			set { if ((this._UM2 != value)) { this.SendPropertyChanging(); this._UM2 = value; this.SendPropertyChanged("UM2"); } }
		}

		/// <summary>
		/// PropertyChanging is raised before each real write and PropertyChanged after it; both
		/// stay silent when nothing has subscribed.
		/// </summary>
		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void SendPropertyChanging()
		{
			// The local copy means the check and the call use the same delegate even if handlers
			// change concurrently.
			PropertyChangingEventHandler h = this.PropertyChanging;
			if ((h != null))
			{
				h(this, emptyChangingEventArgs);
			}
		}

		protected virtual void SendPropertyChanged(string propertyName)
		{
			// A new PropertyChangedEventArgs per call carries the exact property name, for example
			// Riga when the Riga setter changes the value.
			PropertyChangedEventHandler h = this.PropertyChanged;
			if ((h != null))
			{
				h(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
