/*
 * Exposes the application's settings through one shared instance, here a single read-only text
 * setting holding a base address. Reading the property looks the value up by name in the settings
 * store. The store takes it from the application's configuration file or, when that has none, from
 * the declared default.
 */
namespace ZalbeZo.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.4.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the instance in a thread-synchronized version, and Default hands
        /// every caller this same object.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Indirizzo base del portale 2C Solutions; i servizi sono FatturaAttiva.svc e FatturaPassiva.svc sotto di esso.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://portal.example/2CSolution/")]
        public string Portale2CSolutionUrl {
            get {
                // The indexer returns object, so this cast depends on the setting being declared
                // as text. Application-scoped settings have no setter, so code cannot change this
                // value at run time.
                return ((string)(this["Portale2CSolutionUrl"]));
            }
        }
    }
}
