namespace CyviVia.ManagementSuite.Data.Properties {
    
    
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
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://core-dev.example/cyvivia/managementsuite/core/core.secure/corerequest" +
            ".asmx")]
        public string CyviVia_ManagementSuite_Data_Core_Request_CoreRequest {
            get {
                return ((string)(this["CyviVia_ManagementSuite_Data_Core_Request_CoreRequest"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost/cyvivia/managementsuite/core/core.anonymous/coresettings.asmx")]
        public string CyviVia_ManagementSuite_Data_CoreSettings_CoreSettings {
            get {
                return ((string)(this["CyviVia_ManagementSuite_Data_CoreSettings_CoreSettings"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://core-two.example/cyvivia/managementsuite/core/core.anonymous/ServiceDesk.asmx")]
        public string CyviVia_ManagementSuite_Data_Core_Anonymous_ServiceDesk {
            get {
                return ((string)(this["CyviVia_ManagementSuite_Data_Core_Anonymous_ServiceDesk"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://core-three.example/cyvivia/managementsuite/core/core.secure/AgentConfig.asmx")]
        public string CyviVia_ManagementSuite_Data_AgentConfig_AgentConfig {
            get {
                return ((string)(this["CyviVia_ManagementSuite_Data_AgentConfig_AgentConfig"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://core-four.example/cyvivia/managementsuite/core/ssl/remotecontrol/RemoteControlServi" +
            "ce.asmx")]
        public string CyviVia_ManagementSuite_Data_RemoteControl_RemoteControlService {
            get {
                return ((string)(this["CyviVia_ManagementSuite_Data_RemoteControl_RemoteControlService"]));
            }
        }
    }
}
