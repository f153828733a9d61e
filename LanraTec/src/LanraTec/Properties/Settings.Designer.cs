namespace LanraTec.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.4.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.ConnectionString)]
        [global::System.Configuration.DefaultSettingValueAttribute("Data Source=dbserver.example\\instance1;Initial Catalog=DD_D19_FERRAMENTA;Integrated Security=Tr" +
            "ue")]
        public string DD_NOFATConnectionString {
            get {
                return ((string)(this["DD_NOFATConnectionString"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.ConnectionString)]
        [global::System.Configuration.DefaultSettingValueAttribute("Data Source=dbserver.example\\instance1;Initial Catalog=DD_D19_FERRAMENTA;Integrated Security" +
            "=True")]
        public string DD_DORVEROConnectionString {
            get {
                return ((string)(this["DD_DORVEROConnectionString"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.ConnectionString)]
        [global::System.Configuration.DefaultSettingValueAttribute("Data Source=dbserver.example\\instance1;Initial Catalog=DD_D19_FERRAMENTA;Integrated Security" +
            "=True")]
        public string DD_DORVEROConnectionString1 {
            get {
                return ((string)(this["DD_DORVEROConnectionString1"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.ConnectionString)]
        [global::System.Configuration.DefaultSettingValueAttribute("Data Source=dbserver.example\\instance1;Initial Catalog=DD_D19_FERRAMENTA;Integrated Security" +
            "=True")]
        public string DD_DORVEROConnectionString2 {
            get {
                return ((string)(this["DD_DORVEROConnectionString2"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.ConnectionString)]
        [global::System.Configuration.DefaultSettingValueAttribute("Data Source=dbserver.example\\instance2;Initial Catalog=DD_MODEL2BIT;User ID=sa")]
        public string DD_E20_HOLIDAYConnectionString {
            get {
                return ((string)(this["DD_E20_HOLIDAYConnectionString"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.ConnectionString)]
        [global::System.Configuration.DefaultSettingValueAttribute("Data Source=dbserver.example\\instance2;Initial Catalog=DD_MODEL2BIT;User ID=sa;Connect Time" +
            "out=30;Encrypt=False;TrustServerCertificate=False")]
        public string DD_MODEL2BITConnectionString {
            get {
                return ((string)(this["DD_MODEL2BITConnectionString"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.ConnectionString)]
        [global::System.Configuration.DefaultSettingValueAttribute("Data Source=dbserver.example\\instance2;Initial Catalog=DD_MODEL2BIT_20;User ID=sa;Connect Ti" +
            "meout=30;Encrypt=False;TrustServerCertificate=False")]
        public string DD_MODEL2BIT_20ConnectionString {
            get {
                return ((string)(this["DD_MODEL2BIT_20ConnectionString"]));
            }
        }
    }
}
