using System.Runtime.CompilerServices;
using global::System.CodeDom.Compiler;
using global::System.Configuration;

#nullable enable
namespace StreetDataInsight.Properties;

[CompilerGenerated]
[GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "18.0.0.0")]
internal sealed class Settings : ApplicationSettingsBase
{
    private static Settings defaultInstance = (Settings)SettingsBase.Synchronized(new Settings());

    public static Settings Default => defaultInstance;
}
