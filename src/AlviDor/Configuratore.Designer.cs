namespace AlviDor {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed class Configuratore : global::System.Configuration.ApplicationSettingsBase {
        
        private static Configuratore defaultInstance = ((Configuratore)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Configuratore())));
        
        public static Configuratore Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("msg_eng.ini")]
        public string LanguageFile {
            get {
                return ((string)(this["LanguageFile"]));
            }
        }
    }
}
