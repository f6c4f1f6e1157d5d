namespace WebSSOLib.My {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.9.0.0")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal sealed partial class MySettings : global::System.Configuration.ApplicationSettingsBase {
        
        private static MySettings defaultInstance = ((MySettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new MySettings())));
        
        public static MySettings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("{\"ProfileName\":\"\",\"WindowTitle\":\"T2med\",\"UserField\":{\"Path\":\"1/0/3/0/0,1/0/3" +
            "/0/1/0\",\"ControlTypeName\":\"ControlType.Custom\",\"HelpText\":\"\",\"AutomationId\":\"" +
            "\",\"ControlName\":\"\",\"AutoEnter\":true},\"PassField\":{\"Path\":\"1/0/4/0/1/0,1/0/5" +
            "/0/1/0\",\"ControlTypeName\":\"ControlType.Custom\",\"HelpText\":\"\",\"AutomationId\":\"" +
            "\",\"ControlName\":\"\"},\"LoginButton\":{\"Path\":\"1/0/5/0\",\"ControlTypeName\":\"Contro" +
            "lType.Button\",\"HelpText\":\"\",\"AutomationId\":\"\",\"ControlName\":\"Anmelden\"},\"PreCli" +
            "ck\":{\"Path\":\"1/0/5/1/0\",\"ControlTypeName\":\"ControlType.Button\",\"HelpText\":\"\",\"Aut" +
            "omationId\":\"\",\"ControlName\":\"Benutzer wechseln\"}}")]
        public string t2med {
            get {
                return ((string)(this["t2med"]));
            }
        }
    }
}

namespace WebSSOLib.My {
    
    
    [global::Microsoft.VisualBasic.HideModuleNameAttribute()]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class MySettingsProperty {
        
        [global::System.ComponentModel.Design.HelpKeywordAttribute("My.Settings")]
        internal static global::WebSSOLib.My.MySettings Settings {
            get {
                return global::WebSSOLib.My.MySettings.Default;
            }
        }
    }
}
