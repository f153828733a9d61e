/*
 * Gives typed LINQ to SQL access to thirteen entity tables from the Model namespace. Callers build
 * it from a connection string, from an IDbConnection, or with no argument, in which case the
 * connection string comes from application settings. Every constructor hands its connection and a
 * mapping source to DataContext, and each property returns the Table for one entity type.
 */
namespace LanraTec
{
    using System.Data.Linq;
    using System.Data.Linq.Mapping;
    
    
    [global::System.Data.Linq.Mapping.DatabaseAttribute(Name="DD_D19_FERRAMENTA")]
    internal class DataClassesDueDataContext : System.Data.Linq.DataContext
    {
		/// <summary>
		/// Shared by every instance built through the first three constructors; it takes the table
		/// and column mapping from attributes on the Model entity types.
		/// </summary>
		private static System.Data.Linq.Mapping.MappingSource mappingSource = new System.Data.Linq.Mapping.AttributeMappingSource();

		/// <summary>
		/// Uses the connection string stored in application settings, so changing that setting
		/// retargets every caller of this overload.
		/// </summary>
		public DataClassesDueDataContext() : 
				base(global::LanraTec.Properties.Settings.Default.DD_DORVEROConnectionString, mappingSource)
		{
		}

		public DataClassesDueDataContext(string connection) : 
				base(connection, mappingSource)
		{
		}

		public DataClassesDueDataContext(System.Data.IDbConnection connection) : 
				base(connection, mappingSource)
		{
		}

		/// <summary>
		/// The parameter shadows the static field, so a mapping source passed by the caller
		/// replaces the attribute-based one for this instance only.
		/// </summary>
		public DataClassesDueDataContext(string connection, System.Data.Linq.Mapping.MappingSource mappingSource) : 
				base(connection, mappingSource)
		{
		}

		public DataClassesDueDataContext(System.Data.IDbConnection connection, System.Data.Linq.Mapping.MappingSource mappingSource) : 
				base(connection, mappingSource)
		{
		}
		
		/// <summary>
		/// Each table property calls GetTable for its entity type; queries built on the returned
		/// Table run only when enumerated, and inserts or deletes take effect at SubmitChanges.
		/// </summary>
		public System.Data.Linq.Table<Model.tabDettaglioFatture> tabDettaglioFattures
		{
			get
			{
				return this.GetTable<Model.tabDettaglioFatture>();
			}
		}
		
		public System.Data.Linq.Table<Model.tabArticoli> tabArticolis
		{
			get
			{
				return this.GetTable<Model.tabArticoli>();
			}
		}
		
		public System.Data.Linq.Table<Model.tabImpostazioni> tabImpostazionis
		{
			get
			{
				return this.GetTable<Model.tabImpostazioni>();
			}
		}
		
		public System.Data.Linq.Table<Model.tabStati> tabStatis
		{
			get
			{
				return this.GetTable<Model.tabStati>();
			}
		}
		
		public System.Data.Linq.Table<Model.tabCausali> tabCausalis
		{
			get
			{
				return this.GetTable<Model.tabCausali>();
			}
		}

        public System.Data.Linq.Table<Model.tabTestateMagazzino> tabTestateMagazzinos
        {
            get
            {
                return this.GetTable<Model.tabTestateMagazzino>();
            }
        }
		
		public System.Data.Linq.Table<Model.tabAliquoteIva> tabAliquoteIvas
		{
			get
			{
				return this.GetTable<Model.tabAliquoteIva>();
			}
		}
		
		public System.Data.Linq.Table<Model.tabScadenzePagamenti> tabScadenzePagamentis
		{
			get
			{
				return this.GetTable<Model.tabScadenzePagamenti>();
			}
		}
		
		public System.Data.Linq.Table<Model.tabClienti> tabClientis
		{
			get
			{
				return this.GetTable<Model.tabClienti>();
			}
		}
		
		public System.Data.Linq.Table<Model.tabBollettari> tabBollettaris
		{
			get
			{
				return this.GetTable<Model.tabBollettari>();
			}
		}
		
		public System.Data.Linq.Table<Model.tabTestateFatture> tabTestateFattures
		{
			get
			{
				return this.GetTable<Model.tabTestateFatture>();
			}
		}
		
		public System.Data.Linq.Table<Model.bollettariFE> bollettariFEs
		{
			get
			{
				return this.GetTable<Model.bollettariFE>();
			}
		}
		
		public System.Data.Linq.Table<Model.tabDichiarazioneIntenti> tabDichiarazioneIntentis
		{
			get
			{
				return this.GetTable<Model.tabDichiarazioneIntenti>();
			}
		}
	}
}
