using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;

namespace FENLAVIA.DAD.Properties
{
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.8.1.0")]
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)SettingsBase.Synchronized((SettingsBase)new Settings());

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("https://service.example/IMCleanSvc")]
        [DebuggerNonUserCode]
        public string BaseURI
        {
            get
            {
                return (string)((SettingsBase)this)[StringTable.Lookup(20439)];
            }
        }
    }
}
