/*
 * Maps a LINQ to SQL context onto the DD_MODEL2BIT_20 database through attribute mapping. Each
 * property returns the Table<T> for one entity class of the Model namespace, and GetNewId calls
 * the dbo.GetNewId stored procedure to obtain a new key value. Queries built on these tables run
 * only when enumerated, and changes made through them reach the database on SubmitChanges. The
 * constructors choose the connection: the parameterless one reads it from application settings,
 * and the others take a string or an IDbConnection, optionally with a different mapping source.
 */
using System;
using System.CodeDom.Compiler;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq.Expressions;
using System.Reflection;
using LanraTec.ORM;

namespace LanraTec.ORM
{
	[global::System.Data.Linq.Mapping.DatabaseAttribute(Name="DD_MODEL2BIT_20")]
	internal partial class DataClassesDueDataContext : System.Data.Linq.DataContext
	{
		/// <summary>
		/// Shared by every instance: AttributeMappingSource builds its model from the mapping
		/// attributes on the entity classes, and one static source avoids rebuilding that model for
		/// each new context.
		/// </summary>
		private static System.Data.Linq.Mapping.MappingSource mappingSource = new AttributeMappingSource();
		/// <summary>
		/// Takes the connection string stored in application settings as
		/// DD_MODEL2BIT_20ConnectionString, so changing the settings file retargets every context
		/// created this way.
		/// </summary>
		public DataClassesDueDataContext() : 
				base(Properties.Settings.Default.DD_MODEL2BIT_20ConnectionString, mappingSource)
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
		/// The mappingSource parameter hides the static field here, so the caller's mapping, for
		/// example an XML mapping, replaces the attribute mapping for this instance only.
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
		/// Each table property delegates to GetTable, which returns the table the context holds for
		/// that entity type; LINQ queries over it are translated to SQL and run only when
		/// enumerated.
		/// </summary>
		public System.Data.Linq.Table<Model.bollettariFE> bollettariFEs
		{
			get
			{
				return this.GetTable<Model.bollettariFE>();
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
		
		public System.Data.Linq.Table<Model.tabDichiarazioneIntenti> tabDichiarazioneIntentis
		{
			get
			{
				return this.GetTable<Model.tabDichiarazioneIntenti>();
			}
		}
		
		public System.Data.Linq.Table<Model.PIZ_tabPietanze> PIZ_tabPietanzes
		{
			get
			{
				return this.GetTable<Model.PIZ_tabPietanze>();
			}
		}
		
		public System.Data.Linq.Table<Model.tabClienti> tabClientis
		{
			get
			{
				return this.GetTable<Model.tabClienti>();
			}
		}
		
		public System.Data.Linq.Table<Model.tabDettaglioFatture> tabDettaglioFattures
		{
			get
			{
				return this.GetTable<Model.tabDettaglioFatture>();
			}
		}
		
		public System.Data.Linq.Table<Model.tabTestateScontrini> tabTestateScontrinis
		{
			get
			{
				return this.GetTable<Model.tabTestateScontrini>();
			}
		}
		
		public System.Data.Linq.Table<Model.tabPrimaNota_Intestazione> tabPrimaNota_Intestaziones
		{
			get
			{
				return this.GetTable<Model.tabPrimaNota_Intestazione>();
			}
		}
		
		public System.Data.Linq.Table<Model.tabPrimaNota_Importi> tabPrimaNota_Importis
		{
			get
			{
				return this.GetTable<Model.tabPrimaNota_Importi>();
			}
		}
		
		public System.Data.Linq.Table<Model.tabPrimaNota_Conti> tabPrimaNota_Contis
		{
			get
			{
				return this.GetTable<Model.tabPrimaNota_Conti>();
			}
		}
		
		public System.Data.Linq.Table<Model.tabProgressivi> tabProgressivis
		{
			get
			{
				return this.GetTable<Model.tabProgressivi>();
			}
		}
		
		public System.Data.Linq.Table<Model.tabCausaliContabili> tabCausaliContabilis
		{
			get
			{
				return this.GetTable<Model.tabCausaliContabili>();
			}
		}
		
		public System.Data.Linq.Table<Model.tabConti> tabContis
		{
			get
			{
				return this.GetTable<Model.tabConti>();
			}
		}
		
		public System.Data.Linq.Table<Model.tabTipologiaPagamenti> tabTipologiaPagamentis
		{
			get
			{
				return this.GetTable<Model.tabTipologiaPagamenti>();
			}
		}
		
		public System.Data.Linq.Table<Model.tabCausaliContabili_Conti> tabCausaliContabili_Contis
		{
			get
			{
				return this.GetTable<Model.tabCausaliContabili_Conti>();
			}
		}
		
		/// <summary>
		/// ExecuteMethodCall reads this method's name and parameter attributes to build the
		/// procedure call, so the names, DbTypes and parameter order must match dbo.GetNewId in the
		/// database.
		/// </summary>
		[global::System.Data.Linq.Mapping.FunctionAttribute(Name="dbo.GetNewId")]
		public int GetNewId([global::System.Data.Linq.Mapping.ParameterAttribute(DbType="NVarChar(255)")] string schemaName, [global::System.Data.Linq.Mapping.ParameterAttribute(DbType="NVarChar(255)")] string tableName, [global::System.Data.Linq.Mapping.ParameterAttribute(DbType="NVarChar(255)")] string columnName, [global::System.Data.Linq.Mapping.ParameterAttribute(DbType="Bit")] System.Nullable<bool> checkConflictOnSourceTable, [global::System.Data.Linq.Mapping.ParameterAttribute(DbType="Int")] ref System.Nullable<int> newId)
		{
			// GetCurrentMethod passes this method's own MethodInfo, with its attributes, to
			// ExecuteMethodCall; the arguments follow in declaration order.
			IExecuteResult result = this.ExecuteMethodCall(this, ((MethodInfo)(MethodInfo.GetCurrentMethod())), schemaName, tableName, columnName, checkConflictOnSourceTable, newId);
			// Index 4 is the fifth argument, newId, the procedure's output parameter; reordering
			// the parameters would read back the wrong value.
			newId = ((System.Nullable<int>)(result.GetParameterValue(4)));
			// ReturnValue holds the procedure's return code, which is separate from the id
			// delivered through newId.
			return ((int)(result.ReturnValue));
		}
	}
}
