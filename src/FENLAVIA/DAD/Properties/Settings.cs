/*
 * Application settings reached through one shared Default instance, which exposes a single
 * read-only string, BaseURI.
 */
using System.CodeDom.Compiler;

namespace FENLAVIA.DAD.Properties {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.8.1.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the instance so that reads from several threads go through a lock on
        /// the settings store.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Application scope leaves BaseURI without a setter. The value comes from the
        /// configuration file, or from the default attribute when the file has none.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://service.example/IMCleanSvc")]
        public string BaseURI {
            get {
                return ((string)(this["BaseURI"]));
            }
        }
    }
    
    
}
