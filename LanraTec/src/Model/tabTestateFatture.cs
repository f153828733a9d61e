/*
 * Maps rows of the dbo.tabTestateFatture table to objects for LINQ to SQL: an integer key plus
 * nullable flags, amounts, ids, a date and text fields. All setters share one pattern. The new
 * value is compared with the stored field, and on a difference SendPropertyChanging fires, the
 * field is overwritten, and SendPropertyChanged fires with the property's name. That order lets a
 * tracking DataContext snapshot the original before it changes. Assigning an equal value raises no
 * events, so it does not mark the row as modified.
 */
namespace Model
{
	using System;
	using System.ComponentModel;
	using System.Data.Linq.Mapping;

	[Table(Name="dbo.tabTestateFatture")]
	public class tabTestateFatture : INotifyPropertyChanging, INotifyPropertyChanged
	{
		/// <summary>
		/// Shared by all instances and reused for every change, so PropertyChanging never names the
		/// property; only PropertyChanged does.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		/// <summary>
		/// The key column has no IsDbGenerated flag, so the database does not supply it and the
		/// caller must assign it before insert. A new instance holds 0, so two new rows left
		/// unassigned would both carry key 0.
		/// </summary>
		private int _IdTestata;
		/// <summary>
		/// Bit columns map to bool?, giving three states: null, false and true. Null and false
		/// count as different values in the setters.
		/// </summary>
		private System.Nullable<bool> _isAttiva_Ritenuta1;
		private System.Nullable<bool> _isAttiva_Ritenuta2;
		private System.Nullable<bool> _isAttivaDichiarazioneIntento;
		/// <summary>
		/// The only DateTime column here; RifDataDocumento further down is plain text and is never
		/// converted to or from this value.
		/// </summary>
		private System.Nullable<System.DateTime> _DataDocumento;
		/// <summary>
		/// Float columns map to double? with no rounding in this class, so amounts keep whatever
		/// binary precision the value had when assigned.
		/// </summary>
		private System.Nullable<double> _Ritenuta1;
		private System.Nullable<double> _Ritenuta2;
		private System.Nullable<double> _SpeseBollo;
		private System.Nullable<double> _SpeseIncasso;
		private System.Nullable<double> _SpeseTrasporto;
		private System.Nullable<double> _SplitPayment;
		private System.Nullable<double> _TotIvato;
		/// <summary>
		/// These ids are plain nullable ints; no association attribute ties them to another entity,
		/// so any lookup by them must be written in the caller's query.
		/// </summary>
		private System.Nullable<int> _IdCausale;
		private System.Nullable<int> _IdCliente;
		private System.Nullable<int> _IdDichiarazioneIntento;
		/// <summary>
		/// The NVarChar(50) limit on this and the other text columns lives only in the mapping;
		/// nothing here trims or checks length, so an over-long string fails only when it is
		/// submitted.
		/// </summary>
		private string _Bollettario;
		private string _CIG;
		private string _CodiceIvaSpeseBollo;
		private string _CodiceIvaSpeseIncasso;
		private string _CodiceIvaSpeseTrasporto;
		private string _CUP;
		private string _IBAN;
		private string _Note;
		private string _NumeroDocumento;
		private string _RifDataDocumento;
		private string _RifNumeroDocumento;

		public tabTestateFatture()
		{
		}

		[Column(Storage="_IdTestata", DbType="Int NOT NULL", IsPrimaryKey=true)]
		public int IdTestata
		{
			get { return this._IdTestata; }
			// Worked case: on a new instance IdTestata is 0, so setting 0 raises nothing; setting
			// 15 raises PropertyChanging with an empty name, stores 15, then raises
			// PropertyChanged with "IdTestata".
			set { if ((this._IdTestata != value)) { this.SendPropertyChanging(); this._IdTestata = value; this.SendPropertyChanged("IdTestata"); } }
		}

		[Column(Storage="_isAttiva_Ritenuta1", DbType="Bit")]
		public System.Nullable<bool> isAttiva_Ritenuta1
		{
			get { return this._isAttiva_Ritenuta1; }
			// The lifted != on bool? treats null and false as different: going from null to false
			// raises both events, while false to false raises neither.
			set { if ((this._isAttiva_Ritenuta1 != value)) { this.SendPropertyChanging(); this._isAttiva_Ritenuta1 = value; this.SendPropertyChanged("isAttiva_Ritenuta1"); } }
		}

		[Column(Storage="_isAttiva_Ritenuta2", DbType="Bit")]
		public System.Nullable<bool> isAttiva_Ritenuta2
		{
			get { return this._isAttiva_Ritenuta2; }
			set { if ((this._isAttiva_Ritenuta2 != value)) { this.SendPropertyChanging(); this._isAttiva_Ritenuta2 = value; this.SendPropertyChanged("isAttiva_Ritenuta2"); } }
		}

		[Column(Storage="_isAttivaDichiarazioneIntento", DbType="Bit")]
		public System.Nullable<bool> isAttivaDichiarazioneIntento
		{
			get { return this._isAttivaDichiarazioneIntento; }
			set { if ((this._isAttivaDichiarazioneIntento != value)) { this.SendPropertyChanging(); this._isAttivaDichiarazioneIntento = value; this.SendPropertyChanged("isAttivaDichiarazioneIntento"); } }
		}

		[Column(Storage="_DataDocumento", DbType="DateTime")]
		public System.Nullable<System.DateTime> DataDocumento
		{
			get { return this._DataDocumento; }
			// DateTime equality compares ticks only and ignores Kind, so assigning the same
			// instant with a different Kind raises no events and leaves the stored Kind unchanged.
			set { if ((this._DataDocumento != value)) { this.SendPropertyChanging(); this._DataDocumento = value; this.SendPropertyChanged("DataDocumento"); } }
		}

		[Column(Storage="_Ritenuta1", DbType="Float")]
		public System.Nullable<double> Ritenuta1
		{
			get { return this._Ritenuta1; }
			// Worked case: null to 4.0 raises both events, and 4.0 to 4.0 raises none. A NaN
			// compares unequal to itself, so assigning NaN again still raises both.
			set { if ((this._Ritenuta1 != value)) { this.SendPropertyChanging(); this._Ritenuta1 = value; this.SendPropertyChanged("Ritenuta1"); } }
		}

		[Column(Storage="_Ritenuta2", DbType="Float")]
		public System.Nullable<double> Ritenuta2
		{
			get { return this._Ritenuta2; }
			set { if ((this._Ritenuta2 != value)) { this.SendPropertyChanging(); this._Ritenuta2 = value; this.SendPropertyChanged("Ritenuta2"); } }
		}

		[Column(Storage="_SpeseBollo", DbType="Float")]
		public System.Nullable<double> SpeseBollo
		{
			get { return this._SpeseBollo; }
			set { if ((this._SpeseBollo != value)) { this.SendPropertyChanging(); this._SpeseBollo = value; this.SendPropertyChanged("SpeseBollo"); } }
		}

		[Column(Storage="_SpeseIncasso", DbType="Float")]
		public System.Nullable<double> SpeseIncasso
		{
			get { return this._SpeseIncasso; }
			set { if ((this._SpeseIncasso != value)) { this.SendPropertyChanging(); this._SpeseIncasso = value; this.SendPropertyChanged("SpeseIncasso"); } }
		}

		[Column(Storage="_SpeseTrasporto", DbType="Float")]
		public System.Nullable<double> SpeseTrasporto
		{
			get { return this._SpeseTrasporto; }
			set { if ((this._SpeseTrasporto != value)) { this.SendPropertyChanging(); this._SpeseTrasporto = value; this.SendPropertyChanged("SpeseTrasporto"); } }
		}

		[Column(Storage="_SplitPayment", DbType="Float")]
		public System.Nullable<double> SplitPayment
		{
			get { return this._SplitPayment; }
			set { if ((this._SplitPayment != value)) { this.SendPropertyChanging(); this._SplitPayment = value; this.SendPropertyChanged("SplitPayment"); } }
		}

		[Column(Storage="_TotIvato", DbType="Float")]
		public System.Nullable<double> TotIvato
		{
			get { return this._TotIvato; }
			set { if ((this._TotIvato != value)) { this.SendPropertyChanging(); this._TotIvato = value; this.SendPropertyChanged("TotIvato"); } }
		}

		[Column(Storage="_IdCausale", DbType="Int")]
		public System.Nullable<int> IdCausale
		{
			get { return this._IdCausale; }
			set { if ((this._IdCausale != value)) { this.SendPropertyChanging(); this._IdCausale = value; this.SendPropertyChanged("IdCausale"); } }
		}

		[Column(Storage="_IdCliente", DbType="Int")]
		public System.Nullable<int> IdCliente
		{
			get { return this._IdCliente; }
			set { if ((this._IdCliente != value)) { this.SendPropertyChanging(); this._IdCliente = value; this.SendPropertyChanged("IdCliente"); } }
		}

		[Column(Storage="_IdDichiarazioneIntento", DbType="Int")]
		public System.Nullable<int> IdDichiarazioneIntento
		{
			get { return this._IdDichiarazioneIntento; }
			set { if ((this._IdDichiarazioneIntento != value)) { this.SendPropertyChanging(); this._IdDichiarazioneIntento = value; this.SendPropertyChanged("IdDichiarazioneIntento"); } }
		}

		[Column(Storage="_Bollettario", DbType="NVarChar(50)")]
		public string Bollettario
		{
			get { return this._Bollettario; }
			// String != compares ordinally and is case-sensitive, so "abc" to "ABC" counts as a
			// change, and null and "" are different values.
			set { if ((this._Bollettario != value)) { this.SendPropertyChanging(); this._Bollettario = value; this.SendPropertyChanged("Bollettario"); } }
		}

		[Column(Storage="_CIG", DbType="NVarChar(50)")]
		public string CIG
		{
			get { return this._CIG; }
			set { if ((this._CIG != value)) { this.SendPropertyChanging(); this._CIG = value; this.SendPropertyChanged("CIG"); } }
		}

		[Column(Storage="_CodiceIvaSpeseBollo", DbType="NVarChar(50)")]
		public string CodiceIvaSpeseBollo
		{
			get { return this._CodiceIvaSpeseBollo; }
			set { if ((this._CodiceIvaSpeseBollo != value)) { this.SendPropertyChanging(); this._CodiceIvaSpeseBollo = value; this.SendPropertyChanged("CodiceIvaSpeseBollo"); } }
		}

		[Column(Storage="_CodiceIvaSpeseIncasso", DbType="NVarChar(50)")]
		public string CodiceIvaSpeseIncasso
		{
			get { return this._CodiceIvaSpeseIncasso; }
			set { if ((this._CodiceIvaSpeseIncasso != value)) { this.SendPropertyChanging(); this._CodiceIvaSpeseIncasso = value; this.SendPropertyChanged("CodiceIvaSpeseIncasso"); } }
		}

		[Column(Storage="_CodiceIvaSpeseTrasporto", DbType="NVarChar(50)")]
		public string CodiceIvaSpeseTrasporto
		{
			get { return this._CodiceIvaSpeseTrasporto; }
			set { if ((this._CodiceIvaSpeseTrasporto != value)) { this.SendPropertyChanging(); this._CodiceIvaSpeseTrasporto = value; this.SendPropertyChanged("CodiceIvaSpeseTrasporto"); } }
		}

		[Column(Storage="_CUP", DbType="NVarChar(50)")]
		public string CUP
		{
			get { return this._CUP; }
			set { if ((this._CUP != value)) { this.SendPropertyChanging(); this._CUP = value; this.SendPropertyChanged("CUP"); } }
		}

		[Column(Storage="_IBAN", DbType="NVarChar(50)")]
		public string IBAN
		{
			get { return this._IBAN; }
			set { if ((this._IBAN != value)) { this.SendPropertyChanging(); this._IBAN = value; this.SendPropertyChanged("IBAN"); } }
		}

		/// <summary>
		/// Note is the one wider text column, NVarChar(4000); as with the others, no length check
		/// happens on this side.
		/// </summary>
		[Column(Storage="_Note", DbType="NVarChar(4000)")]
		public string Note
		{
			get { return this._Note; }
			set { if ((this._Note != value)) { this.SendPropertyChanging(); this._Note = value; this.SendPropertyChanged("Note"); } }
		}

		[Column(Storage="_NumeroDocumento", DbType="NVarChar(50)")]
		public string NumeroDocumento
		{
			get { return this._NumeroDocumento; }
			set { if ((this._NumeroDocumento != value)) { this.SendPropertyChanging(); this._NumeroDocumento = value; this.SendPropertyChanged("NumeroDocumento"); } }
		}

		/// <summary>
		/// Stored as text of up to 50 characters; no date parsing or format rule is applied here.
		/// </summary>
		[Column(Storage="_RifDataDocumento", DbType="NVarChar(50)")]
		public string RifDataDocumento
		{
			get { return this._RifDataDocumento; }
			set { if ((this._RifDataDocumento != value)) { this.SendPropertyChanging(); this._RifDataDocumento = value; this.SendPropertyChanged("RifDataDocumento"); } }
		}

		[Column(Storage="_RifNumeroDocumento", DbType="NVarChar(50)")]
		public string RifNumeroDocumento
		{
			get { return this._RifNumeroDocumento; }
			set { if ((this._RifNumeroDocumento != value)) { this.SendPropertyChanging(); this._RifNumeroDocumento = value; this.SendPropertyChanged("RifNumeroDocumento"); } }
		}

		/// <summary>
		/// Listened to by LINQ to SQL change tracking; it fires before the field changes, so
		/// handlers still read the old value.
		/// </summary>
		public event PropertyChangingEventHandler PropertyChanging;

		/// <summary>
		/// Fires after the new value is stored, carrying the property name as written in the setter
		/// string, which must match the property if bindings are to react.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Virtual so a derived class can override how the pre-change notice is raised; every
		/// setter calls it before writing its field.
		/// </summary>
		protected virtual void SendPropertyChanging()
		{
			// Copying the delegate to a local first means a handler removed on another thread
			// between the null check and the call cannot leave a null delegate to invoke.
			PropertyChangingEventHandler h = this.PropertyChanging;
			if ((h != null))
			{
				h(this, emptyChangingEventArgs);
			}
		}

		/// <summary>
		/// Unlike the changing notice, this allocates fresh event args per call so each carries the
		/// specific property name.
		/// </summary>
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
